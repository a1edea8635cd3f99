/*
 * Bundles three small helpers: an EventArgs subclass that carries one object, a Stream adapter
 * that sends and receives through a Socket, and IDataReader extensions that read a column by name.
 * The socket stream supports only reading and writing: CanSeek is false, and Length, Position,
 * Seek and SetLength throw NotSupportedException. Each reader extension resolves the column name
 * with GetOrdinal and then calls the matching typed getter on that ordinal, while the two Null
 * variants check IsDBNull first and return a fallback value.
 */
using System;
using System.IO;
using System.Data;

namespace Talderex
{
    /// <summary>
    /// Event arguments carrying an object instance.
    /// </summary>
    public class SnowEventArgs : EventArgs
    {
        private object _Object;
        /// <summary>
        /// The object instance carried by the event.
        /// </summary>
        public object Object
        {
            get
            {
                return _Object;
            }
            set
            {
                _Object = value;
            }
        }
    }

    public class Json
    {
        public Json()
        {
        }
    }
}

namespace Talderex.IO
{
    /// <summary>
    /// A Stream wrapper over a Socket.
    /// Reading might receive fewer bytes than requested.
    /// </summary>
    public class SnowSocketStream : System.IO.Stream
    {
        private System.Net.Sockets.Socket _Socket;
        public System.Net.Sockets.Socket Socket
        {
            get
            {
                return _Socket;
            }
            private set
            {
                _Socket = value;
            }
        }

        /// <summary>
        /// The socket is stored as given, with no null check, so a null socket fails only at the
        /// first Read or Write.
        /// </summary>
        public SnowSocketStream(System.Net.Sockets.Socket socket)
        {
            Socket = socket;
        }
        #region Overrides Members Useless
        /// <summary>
        /// CanRead and CanWrite report true whatever state the socket is in, so a closed socket
        /// shows up only when Read or Write is called.
        /// </summary>
        public override bool CanRead
        {
            get
            {
                return true;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// A socket has no known length or position, so these members throw, in line with CanSeek
        /// being false.
        /// </summary>
        public override long Length
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
#endregion
        /// <summary>
        /// Returns whatever Receive delivers, which may be fewer than count bytes, and 0 once the
        /// peer has shut down; callers that need an exact count must loop, as the stream
        /// extensions' Read(Stream, byte[]) does.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return Socket.Receive(buffer, offset, count, System.Net.Sockets.SocketFlags.None);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Socket.Send(buffer, offset, count, System.Net.Sockets.SocketFlags.None);
        }       
    }
}

namespace System.Data
{
    public static class SnowDbExtensions
    {
        /// <summary>
        /// These variants do no DBNull check, so a NULL column is left to the provider's typed
        /// getter, and an unknown name fails inside GetOrdinal before any value is read.
        /// </summary>
        public static int GetInt32(this IDataReader dr, string name)
        {
            return dr.GetInt32(dr.GetOrdinal(name));
        }

        /// <summary>
        /// A NULL column yields 0, so the caller cannot tell a NULL from a stored 0.
        /// </summary>
        public static int GetInt32Null(this IDataReader dr, string name)
        {
            int ordinal = dr.GetOrdinal(name);
            return (dr.IsDBNull(ordinal) ? 0 : dr.GetInt32(ordinal));
        }

        public static long GetInt64(this IDataReader dr, string name)
        {
            return dr.GetInt64(dr.GetOrdinal(name));
        }

        public static float GetFloat(this IDataReader dr, string name)
        {
            return dr.GetFloat(dr.GetOrdinal(name));
        }

        public static double GetDouble(this IDataReader dr, string name)
        {
            return dr.GetDouble(dr.GetOrdinal(name));
        }

        public static decimal GetDecimal(this IDataReader dr, string name)
        {
            return dr.GetDecimal(dr.GetOrdinal(name));
        }

        public static string GetString(this IDataReader dr, string name)
        {
            return dr.GetString(dr.GetOrdinal(name));
        }

        /// <summary>
        /// A NULL column yields string.Empty rather than null.
        /// </summary>
        public static string GetStringNull(this IDataReader dr, string name)
        {
            int ordinal = dr.GetOrdinal(name);
            return dr.IsDBNull(ordinal) ? string.Empty : dr.GetString(ordinal);
        }

        public static DateTime GetDateTime(this IDataReader dr, string name)
        {
            return dr.GetDateTime(dr.GetOrdinal(name));
        }
    }
}
