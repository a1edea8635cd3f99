/*
 * Builds hub frames in two steps: Create writes the four-byte head with a zero length, the caller
 * writes the body, then Finish patches the length from the buffer's final size. Finish must come
 * after the whole body is written.
 */
using Gob;

namespace Tuno
{
    /// <summary>
    /// 发给路由站的帧：4 字节帧头 [标识 0x20][动作，bit7 = 压缩][主体长度 2 字节，大端]，其后为主体。
    /// </summary>
    public static class TunoFrame
    {
        public const int HeadLength = 4;

        /// <summary> 建立帧并写入帧头，主体长度待 Finish 填写 </summary>
        public static BufferStream Create(TunoAction action, bool zip, int capacity)
        {
            var bs = new BufferStream(capacity);
            bs.WriteByte(0x20);
            // The action sits in the low bits and the zip flag sets 0x80, so a zipped Report (1)
            // gives 0x81.
            bs.WriteByte((int)action | (zip ? 0x80 : 0));
            bs.WriteByte(0);
            bs.WriteByte(0);
            return bs;
        }

        /// <summary> 填写主体长度 </summary>
        public static void Finish(BufferStream bs)
        {
            // Example: a 300-byte body gives 0x01 then 0x2C at offsets 2 and 3; the write position
            // is restored afterwards.
            var len = bs.Length - HeadLength;
            var pos = bs.Position;
            bs.Position = 2;
            bs.WriteByte(len >> 8);
            bs.WriteByte(len & 0xff);
            bs.Position = pos;
        }
    }
}
