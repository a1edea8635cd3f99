/*
 * Exposes one public command that writes a fixed string to both the HTTP response and the console.
 */
using Gob;
using Gob.Net;
using g;
using System;
using Jalmevik;

namespace admin
{
    public class fpOpen : Broker
    {
        [PublicCommand]
        public void pullFpItemBaseInfo()
        {
            Response.Write("abc");
            Console.WriteLine("abc");
        }
    }
}
