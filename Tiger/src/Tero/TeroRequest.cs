/*
 * Request message. It adds the action string, written and read as the first head field after the
 * 8-byte prefix and ahead of the headers. BodyZip only reports the compression flag read from the
 * head.
 */
using System;
using System.Net.Sockets;
using Tero;
using Gob;
using Gob.Logging;

namespace Tero
{
    public class TeroRequest : TeroCommon
    {
        /// <summary>
        /// 行动
        /// </summary>
        public string Action { get; set; }

        /// <summary>
        /// 是否含压缩
        /// </summary>
        public bool BodyZip { get { return _body_zip; } }

        public RequestFrom From { get; internal set; }

        protected override void onreadhead(BufferStream bs)
        {
            Action = bs.ReadString();
            Logger.Verbose("action: " + Action);
        }

        protected override void onsendhead(BufferStream bs)
        {
            bs.Write(Action);
            Logger.Verbose("action: " + Action);
        }
    }
}
