/*
 * Builds and parses WebSocket frames over a raw Socket and performs both sides of the HTTP upgrade
 * handshake. Outgoing data goes through BuildFrame (CalcFrameLength to size the array, then
 * WriteFrame to fill it) and is sent by Send or SendAsync. Incoming data goes through ReadHeader,
 * then ReadPayload, which unmasks with domask. The handshake must finish before any frame is read:
 * ReadHttpContent reads one byte at a time, so the first frame's bytes stay in the socket. All
 * members are static, and the only shared state is a readonly string.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Threading.Tasks;
using System.Text;
using System.Net.Sockets;
using Gob.Logging;

namespace Gob
{
    using Net;

    public class WebSocket
    {
        /// <summary>
        /// Largest header: 2 fixed bytes, an 8-byte extended length and a 4-byte mask key, so 14
        /// bytes.
        /// </summary>
        public static readonly int MaxHeaderLength = 2 + 8 + 4;

        #region Frame

        /// <summary>
        /// Total bytes of a frame: the header size from the same thresholds as CalcHeaderLength,
        /// plus the payload. For example, a masked 300-byte payload gives 2 + 2 + 4 + 300 = 308.
        /// </summary>
        public static int CalcFrameLength(bool mask, int payloadlength)
        {
            int length = 2;

            // Above 65535 the 64-bit length form is used; from 126 to 65535 the 16-bit form is
            // used; up to 125 the length fits in the second byte.
            if (payloadlength > (int)UInt16.MaxValue)
            {
                length += 8;
            }
            else if (payloadlength > 125)
            {
                length += 2;
            }

            if (mask)
            {
                length += 4;
            }

            length += payloadlength;

            return length;
        }

        /// <summary>
        /// Header bytes only, without the payload. BuildHeader uses it to size the array that
        /// WriteHeader fills from position 0.
        /// </summary>
        public static int CalcHeaderLength(bool mask, int length)
        {
            int len = 2;

            if (length > (int)UInt16.MaxValue)
            {
                len += 8;
            }
            else if (length > 125)
            {
                len += 2;
            }

            if (mask)
            {
                len += 4;
            }

            return len;
        }

        /// <summary>
        /// Writes a complete frame from the start of buffer, which must hold CalcFrameLength(mask,
        /// length) bytes. When masked, the payload is XORed into buffer and data is left unchanged.
        /// </summary>
        public static void WriteFrame(byte[] buffer, bool finish, WebSocketOpCode opcode, bool mask, byte[] data, int offset, int length)
        {
            var bs = new BufferStream(buffer);

            // First byte: the FIN bit 0x80 when finish is set, plus the opcode in the low bits.
            bs.WriteByte((finish ? 0x80 : 0) + (int)opcode);
            // Second byte: the mask bit 0x80 plus the length, or the markers 126 or 127 that
            // announce an extended length.
            int m = mask ? 0x80 : 0;
            if (length < 126)
            {
                bs.WriteByte(m + length);
            }
            else if (length <= 65535)
            {
                // Length 300 is written as 0x7e (plus the mask bit), then 0x01, 0x2c in big-endian
                // order.
                bs.WriteByte(m + 0x7e);
                bs.WriteByte(length >> 8);
                bs.WriteByte(length & 0xff);
            }
            else
            {
                bs.WriteByte(m + 0x7f);

                // BitConverter writes in machine order; reversing gives the network (big-endian)
                // order on a little-endian host. Array.Copy writes straight into buffer, so
                // Position is moved forward by hand.
                byte[] len = BitConverter.GetBytes((long)length);
                Array.Reverse(len);
                Array.Copy(len, 0, buffer, bs.Position, len.Length);
                bs.Position += len.Length;
            }

            if (mask)
            {
                // Each masked frame gets a fresh 4-byte key from a cryptographic generator. The
                // key is written in the header right before the masked payload.
                byte[] key = new byte[4];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(key);
                }
                Array.Copy(key, 0, buffer, bs.Position, key.Length);
                bs.Position += key.Length;

                if (data != null && length > 0)
                {
                    domask(data, offset, length, key, 0, buffer, bs.Position);
                }
            }
            else
            {
                if (data != null && length > 0)
                {
                    Array.Copy(data, offset, buffer, bs.Position, length);
                }
            }
        }

        /// <summary>
        /// Writes only the header at pos. When masked, it XORs data in place with the new key, so
        /// the caller's array then holds the masked payload, which must be sent right after this
        /// header.
        /// </summary>
        public static void WriteHeader(byte[] buffer, int pos, bool finish, WebSocketOpCode opcode, bool mask, byte[] data, int offset, int length)
        {
            var bs = new BufferStream(buffer);

            bs.Position = pos;

            bs.WriteByte((finish ? 0x80 : 0) + (int)opcode);
            int m = mask ? 0x80 : 0;
            if (length < 126)
            {
                bs.WriteByte(m + length);
            }
            else if (length < 65536)
            {
                bs.WriteByte(m + 0x7e);
                bs.WriteByte(length >> 8);
                bs.WriteByte(length & 0xff);
            }
            else
            {
                bs.WriteByte(m + 0x7f);

                byte[] len = BitConverter.GetBytes((long)length);
                Array.Reverse(len);
                Array.Copy(len, 0, buffer, bs.Position, len.Length);
                bs.Position += len.Length;
            }

            if (mask)
            {
                byte[] key = new byte[4];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(key);
                }
                Array.Copy(key, 0, buffer, bs.Position, key.Length);
                bs.Position += key.Length;

                if (data != null && length > 0)
                {
                    domask(data, offset, length, key, 0);
                }
            }
        }

        /// <summary>
        /// Single-frame form: finish is true and the whole array is covered. A null array is
        /// treated as length 0.
        /// </summary>
        public static byte[] BuildHeader(WebSocketOpCode opcode, bool mask, byte[] data)
            => BuildHeader(true, opcode, mask, data, 0, data == null ? 0 : data.Length);

        /// <summary>
        /// Returns an exact-size header array. With mask set, data is masked in place as a side
        /// effect of WriteHeader.
        /// </summary>
        public static byte[] BuildHeader(bool finish, WebSocketOpCode opcode, bool mask, byte[] data, int offset, int length)
        {
            int headerlen = CalcHeaderLength(mask, length);

            byte[] header = new byte[headerlen];

            WriteHeader(header, 0, finish, opcode, mask, data, offset, length);

            return header;
        }

        /// <summary>
        /// Always writes a final frame (FIN set). A message is never split into fragments here.
        /// </summary>
        public static byte[] BuildFrame(WebSocketOpCode opcode, bool mask, byte[] data, int offset, int length)
        {
            int framelen = CalcFrameLength(mask, length);

            byte[] frame = new byte[framelen];

            WriteFrame(frame, true, opcode, mask, data, offset, length);

            return frame;
        }

        /// <summary>
        /// Sends bytes 0 to bs.Length of the stream's buffer.
        /// </summary>
        public static byte[] BuildFrame(WebSocketOpCode opcode, bool mask, BufferStream bs)
            => BuildFrame(opcode, mask, bs.Buffer, 0, bs.Length);

        /// <summary>
        /// Text is encoded as UTF-8 whatever opcode is passed.
        /// </summary>
        public static byte[] BuildFrame(WebSocketOpCode opcode, bool mask, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);

            return BuildFrame(opcode, mask, data, 0, data.Length);
        }

        static readonly string _sep = string.Empty.PadRight(10, '-');

        /// <summary>
        /// Reads the header fields in wire order: 2 fixed bytes, the extended length if present,
        /// then the mask key. It returns false if any read fails or if a 64-bit length is negative
        /// or above int.MaxValue. The out values are set first, so they are defined even on
        /// failure.
        /// </summary>
        public static bool ReadHeader(Socket socket, out bool finish, out WebSocketOpCode opcode, out byte[] mask, out int length)
        {
            finish = false;
            opcode = WebSocketOpCode.Continue;
            mask = null;
            length = 0;

            var buf = new byte[8];

            if (!socket.Read(buf, 0, 2)) return false;

            finish = (buf[0] & (1 << 7)) == 0x80;
            // Only the low 4 bits are the opcode. The RSV bits 4 to 6 are ignored.
            opcode = (WebSocketOpCode)(buf[0] & 0x0f);

            bool hasmask = (buf[1] & (1 << 7)) == 0x80;

            length = buf[1] & 0x7f;
            if (length == 0x7e)
            {
                if (!socket.Read(buf, 0, 2)) return false;

                // 16-bit big-endian length. For example, bytes 0x01, 0x2c give 300.
                length = (buf[0] << 8) + buf[1];
            }
            else if (length == 0x7f)
            {
                if (!socket.Read(buf, 0, 8)) return false;

                // Reverses the 8 big-endian bytes so that BitConverter reads them on a
                // little-endian host.
                Array.Reverse(buf, 0, 8);
                long len64 = BitConverter.ToInt64(buf, 0);
                if (len64 < 0 || len64 > int.MaxValue) return false;
                length = (int)len64;
            }

            if (hasmask)
            {
                mask = new byte[4];
                // mask stays null for an unmasked frame. ReadPayload uses null to skip unmasking.
                if (!socket.Read(mask, 0, mask.Length)) return false;
            }

            return true;
        }

        public static bool ReadPayload(Socket socket, int length, byte[] mask, out byte[] buffer)
        {
            buffer = null;
            // An empty payload succeeds with buffer left null, not an empty array.
            if (length == 0) return true;
            if (length < 0) return false;

            // the buffer doubles as bytes arrive, so memory follows what the peer sends and not the length it declares
            buffer = new byte[Math.Min(length, 65536)];
            // Example with length 200000: read 65536, grow to 131072 and read the rest of that,
            // then grow to 200000 and finish. Each pass fills only the part beyond got.
            for (int got = 0; got < length; got = buffer.Length)
            {
                // The multiplication is done in long so that doubling a large got cannot overflow
                // before Math.Min.
                if (got > 0) Array.Resize(ref buffer, (int)Math.Min(2L * got, length));
                if (!socket.Read(buffer, got, buffer.Length - got)) return false;
            }

            if (mask != null)
            {
                domask(buffer, mask);
            }

            return true;
        }

        /// <summary>
        /// Reads one whole frame and accepts only Binary. Text, control and continuation frames
        /// give null, as any read failure does, but their payload is not consumed.
        /// </summary>
        public static byte[] ReadPayload(Socket socket)
        {
            bool finish;
            WebSocketOpCode opcode;
            byte[] mask;
            int length;

            if (!ReadHeader(socket, out finish, out opcode, out mask, out length)) return null;

            if (opcode != WebSocketOpCode.Binary) return null;

            byte[] buffer;

            if (!ReadPayload(socket, length, mask, out buffer)) return null;

            return buffer;
        }

        #endregion

        #region Shake

        /// <summary>
        /// Reads an HTTP head up to and including the blank line. It returns null on EOF, socket
        /// error, disposal, or when the first four bytes differ from code.
        /// </summary>
        public static string ReadHttpContent(Socket socket, string code)
        {
            var buf = new byte[1024];
            ILogger logger = Logger.Default;

            try
            {
                int total = 0;
                while (true)
                {
                    // One byte at a time, so nothing after the blank line (the first frame) is taken.
                    if (total == buf.Length) Array.Resize(ref buf, buf.Length * 2);
                    int rc = socket.Receive(buf, total, 1, SocketFlags.None);
                    if (rc == 0)
                    {
                        logger.LogDebug("154910911", "shake read error: EOF");
                        return null;
                    }

                    total += rc;

                    // Checks wait until more than 16 bytes have arrived. A shorter head is never
                    // accepted, and the prefix is first checked once 17 bytes are in.
                    if (total > 16)
                    {
                        if (buf[0] != code[0] || buf[1] != code[1] || buf[2] != code[2] || buf[3] != code[3])
                        {
                            return null;
                        }

                        // The whole buffer is scanned again after each byte. A CR LF CR LF
                        // anywhere after the prefix ends the head.
                        for (int i = 4; i <= total - 4; i++)
                        {
                            if (buf[i] == 0x0D && buf[i + 1] == 0x0A && buf[i + 2] == 0x0D && buf[i + 3] == 0x0A)
                            {
                                return Encoding.UTF8.GetString(buf, 0, total); // got it
                            }
                        }
                    }
                }
            }
            catch (SocketException ex)
            {
                logger.LogDebug("155010911", string.Format("shake read error: {0}", ex.SocketErrorCode));
                return null;
            }
            catch (ObjectDisposedException)
            {
                logger.LogDebug("155110911", "shake read error: ObjectDisposedException");
                return null;
            }
        }

        /// <summary>
        /// A request must start with "GET ", and a response with "HTTP".
        /// </summary>
        public static string ReadHttpRequest(Socket socket)
            => ReadHttpContent(socket, "GET ");

        public static string ReadHttpResponse(Socket socket)
            => ReadHttpContent(socket, "HTTP");

        #endregion

        #region DoMask

        /// <summary>
        /// XORs the whole array in place with a 4-byte key, cycling through it: byte i uses mask[i
        /// % 4].
        /// </summary>
        public static void domask(byte[] data, byte[] mask)
            => domask(data, 0, data.Length, mask, 0);

        public static void domask(byte[] src, int srcoffset, int length, byte[] mask, int maskoffset)
        {
            for (int i = 0; i < length; i++)
            {
                // The key index restarts from maskoffset for each call. A payload masked in pieces
                // must therefore start each piece at a multiple of 4 bytes.
                src[srcoffset + i] = (byte)(src[srcoffset + i] ^ mask[maskoffset + (i % 4)]);
            }
        }

        /// <summary>
        /// Same XOR as above, but written to dst so that src is not changed. WriteFrame uses this
        /// form to mask directly into the frame.
        /// </summary>
        public static void domask(byte[] src, int srcoffset, int length, byte[] mask, int maskoffset, byte[] dst, int dstoffset)
        {
            for (int i = 0; i < length; i++)
            {
                dst[dstoffset + i] = (byte)(src[srcoffset + i] ^ mask[maskoffset + (i % 4)]);
            }
        }
        #endregion

        #region Client

        /// <summary>
        /// Sends an upgrade request and waits for the response head. Success only means the
        /// response contains "HTTP/1.1 101 ". Sec-WebSocket-Accept is not compared with the key.
        /// </summary>
        public static bool ClientShake(Socket socket, Uri uri)
        {
            // The key is 16 random-looking bytes from a new Guid, Base64-encoded as the handshake
            // expects.
            var key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());

            var req = "GET " + uri.PathAndQuery + " HTTP/1.1\r\n" +
                "Host: " + uri.Authority + "\r\n" +
                "Connection: Upgrade\r\n" +
                "Upgrade: websocket\r\n" +
                "Sec-WebSocket-Key: " + key + "\r\n" +
                "Sec-WebSocket-Version: 13\r\n" +
                "User-Agent: GobWebSocketClient/1.0\r\n" +
                "\r\n";

            byte[] data = Encoding.UTF8.GetBytes(req);

            try
            {
                // A send exception is treated as handshake failure, not passed on.
                socket.Send(data);
            }
            catch
            {
                return false;
            }

            var resp = ReadHttpResponse(socket);

            if (resp == null) return false;

            return resp.Contains("HTTP/1.1 101 ");
        }

        #endregion

        #region Server

        /// <summary>
        /// Computes Sec-WebSocket-Accept: SHA-1 of the client key joined with the fixed handshake
        /// GUID, Base64-encoded.
        /// </summary>
        public static string acceptupgradekey(string key)
        {
            byte[] acceptCheck;
            using (var sha1 = SHA1.Create())
            {
                acceptCheck = sha1.ComputeHash(Encoding.UTF8.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"));
            }

            return Convert.ToBase64String(acceptCheck);
        }

        /// <summary>
        /// Builds the 101 response. Date uses the RFC 1123 "R" format in UTC, and the trailing
        /// empty line ends the head.
        /// </summary>
        public static string build101(string sec)
        {
            var sb = new StringBuilder(200);

            sb.Append("HTTP/1.1 101 Switching Protocols\r\n")
              .Append("Date: ").Append(DateTime.UtcNow.ToString("R")).Append("\r\n")
              .Append("Connection: Upgrade\r\n")
              .Append("Upgrade: websocket\r\n")
              .Append("Sec-WebSocket-Accept: ").Append(sec).Append("\r\n")
              .Append("\r\n");

            return sb.ToString();
        }

        public static string ServerShake(string req)
        {
            // Takes the key from a "Sec-WebSocket-Key:" line ending in CRLF. The header name is
            // case-sensitive, and without a match null is returned.
            var m = System.Text.RegularExpressions.Regex.Match(req, @"Sec\-WebSocket\-Key\:\s*([A-Za-z0-9\+/=]+)\r\n");
            if (!m.Success) return null;

            string key = m.Groups[1].Value;

            string sec = WebSocket.acceptupgradekey(key);

            string resp = WebSocket.build101(sec);

            return resp;
        }

        /// <summary>
        /// Reads the request, answers with 101 and returns true once it is sent. Any failure gives
        /// false, and nothing is written to the socket when the request has no key.
        /// </summary>
        public static bool ServerShake(Socket socket, Uri uri)
        {
            string req = ReadHttpRequest(socket);

            if (req == null) return false;

            string resp = ServerShake(req);

            if (resp == null)
                return false;

            try
            {
                socket.Send(new ArraySegment<byte>(Encoding.UTF8.GetBytes(resp)));
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Send


        /// <summary>
        /// Builds a complete, final frame in a new array and sends it in one call. The return value
        /// is what Socket.Send reports.
        /// </summary>
        public static int Send(Socket socket, WebSocketOpCode opcode, bool mask, byte[] buffer, int offset, int length)
        {
            byte[] frame = BuildFrame(opcode, mask, buffer, offset, length);

            return socket.Send(frame);
        }

        /// <summary>
        /// Same as Send, but the frame is sent with SocketFlags.None through the task-based API.
        /// </summary>
        public static Task<int> SendAsync(Socket socket, WebSocketOpCode opcode, bool mask, byte[] buffer, int offset, int length)
        {
            byte[] frame = BuildFrame(opcode, mask, buffer, offset, length);

            return socket.SendAsync(new ArraySegment<byte>(frame), SocketFlags.None);
        }

        #endregion

        #region Simpliy Api

        /// <summary>
        /// Plain-text helper: the text is sent as a Text frame encoded in UTF-8.
        /// </summary>
        public static int Send(Socket socket, bool mask, string text)
            => Send(socket, mask, text, Encoding.UTF8);

        public static int Send(Socket socket, bool mask, string text, Encoding encoding)
        {
            byte[] buffer = encoding.GetBytes(text);

            return Send(socket, WebSocketOpCode.Text, mask, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// The byte-array and stream forms always send Binary frames.
        /// </summary>
        public static int Send(Socket socket, bool mask, byte[] buffer, int offset, int length)
            => Send(socket, WebSocketOpCode.Binary, mask, buffer, offset, length);

        public static int Send(Socket socket, bool mask, BufferStream bs)
            => Send(socket, WebSocketOpCode.Binary, mask, bs.Buffer, 0, bs.Length);

        /// <summary>
        /// Binary-only receive: any other frame type or read failure gives null, as in
        /// ReadPayload(Socket).
        /// </summary>
        public static byte[] Receive(Socket socket)
            => ReadPayload(socket);

        #endregion
    }
}
