using System;

namespace Talderex.Net
{
    /// <summary>
    /// Stap 协议请求表示类
    /// </summary>
    public class StapRequestServer : StapRequest
    {
        /// <summary>
        /// 从 Raw 流解析 Method 和 Header 付给各自
        /// </summary>
        /// <exception cref="System.ArgumentException">不正确长度的数据。</exception>
        protected internal override void Parse()
        {
            base.Parse();

            // Rewinding makes the method come from the first byte. At end of stream, ReadByte
            // gives -1, which is cast as is.
            if (_rawStream.CanSeek)
            {
                _rawStream.Position = 0;
            }

            // [ Method ]
            Method = (StapRequestMethodEnum)_rawStream.ReadByte();
            parse();
        }
    }
}
