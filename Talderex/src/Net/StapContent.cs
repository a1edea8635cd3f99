/*
 * Header-and-body model shared by requests and responses. Parse and Build with a stream store it
 * in _rawStream and then call the virtual parameterless overloads, which subclasses override. The
 * lowercase parse and build do the wire format: key and value strings in pairs, ended by an empty
 * key, then the body.
 */
using System;
using System.IO;
using Talderex.IO;

namespace Talderex.Net
{
    public class StapContent
    {
        internal Stream _rawStream { get; set; }

        public StapHeaderCollection Headers { get; protected set; }

        /// <summary>
        /// Lazily creates an empty MemoryStream. After parse, Body is the raw stream itself,
        /// positioned just after the headers.
        /// </summary>
        public Stream Body
        {
            get
            {
                if (_bodyStream == null)
                {
                    _bodyStream = new MemoryStream();
                }

                return _bodyStream;
            }
            protected set
            {
                _bodyStream = value;
            }
        }

        private Stream _bodyStream = null;

        public StapContent()
        {
            Headers = new StapHeaderCollection();
        }

        protected internal virtual void Parse()
        {
        }

        protected internal virtual void Parse(Stream stream)
        {
            this._rawStream = stream;
            this.Parse();
        }

        protected internal virtual void Build()
        {
        }

        protected internal virtual void Build(Stream stream)
        {
            this._rawStream = stream;
            this.Build();
        }

        protected void parse()
        {
            Headers.Clear();

            while (true)
            {
                string key = _rawStream.ReadString();

                if (key.Length == 0)
                {
                    break;
                }

                string value = _rawStream.ReadString();

                // Dictionary.Add throws ArgumentException if a key repeats.
                Headers.Add(key, value);
            }

            Body = _rawStream;
        }

        protected void build()
        {
            foreach (var item in Headers)
            {
                _rawStream.Write(item.Key);
                _rawStream.Write(item.Value);
            }

            _rawStream.Write(string.Empty);

            // MemoryStream.WriteTo copies the entire content whatever its Position. Other streams
            // are copied from their current Position onward.
            if (Body is MemoryStream)
            {
                (Body as MemoryStream).WriteTo(_rawStream);
            }
            else
            {
                Body.CopyTo(_rawStream);
            }
        }
    }
}
