using System;

namespace Talderex.Net
{
    /// <summary>
    /// Stap 协议响应表示类
    /// </summary>
    public class StapResponseServer : StapResponse
    {
        /// <summary>
        /// 从 Status、ErrorMessage 和 Header 构建 Raw 流
        /// </summary>
        /// <exception cref="System.ArgumentOutOfRangeException">无效状态值。</exception>
        protected internal override void Build()
        {
            base.Build();

            if (_rawStream.CanSeek)
            {
                // Truncating lets Build run again without appending to an earlier build.
                _rawStream.SetLength(0);
            }

            //  1    字节: 响应状态
            if (Status != StapResponseStatusEnum.OK && Status != StapResponseStatusEnum.Error) throw new ArgumentOutOfRangeException("Status", Status, "无效状态值。");
            // Only zero and Error pass the check above. The status byte is always the first byte
            // written.
            _rawStream.WriteByte((byte)Status);

            // OK 响应时返回头数据。
            if (Status == StapResponseStatusEnum.OK)
            {
                build();
            }
            else
            {
                // 失败时返回错误。
                _rawStream.WriteByte(0);
                _rawStream.Write(ErrorMessage);
            }
        }
    }
}
