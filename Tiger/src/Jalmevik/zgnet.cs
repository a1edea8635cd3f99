/*
 * Marker attributes for action methods, a helper that marks a header collection or response as
 * returning JSON, and ActionConfigAttribute, whose NeedInit Broker.Invoke reads.
 */
using System;
using System.Collections.Specialized;
using Gob;

namespace Jalmevik
{

    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public class PublicCommandAttribute : Attribute
    { }

    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public class ReturnJsonAttribute : Attribute
    { }


    public static class ext_zgnet
    {
        public  static void returnjson(this NameValueCollection nvc)
        {
            nvc["Content-Type"] = "application/json; charset=utf-8";
            // The "*" origin lets browsers on any site read the response.
            nvc["Access-Control-Allow-Origin"] = "*";
        }

        public static void returnjson(this g.Web.HttpResponse res)
        {
            returnjson(res.Headers);
        }

    }

    public class ActionConfigAttribute : Attribute
    {
        public bool NeedInit { get; set; }
    }


}
