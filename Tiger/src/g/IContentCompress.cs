/*
 * Declares a pair of stream-to-stream compress and decompress operations.
 */
using System.IO;

namespace g {
    public interface IContentCompress {
        void Compress(Stream sin, Stream sout);
        void Decompress(Stream sin, Stream sout);
    }
}
