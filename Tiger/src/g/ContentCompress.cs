/*
 * Base for compressors that implement only the stream methods. The file overloads open filein for
 * reading, create or overwrite fileout, and pass both streams on, disposing them afterward.
 */
using System.IO;

namespace g
{
    public abstract class ContentCompress : IContentCompress
    {
        /// <summary>
        /// 压缩内容
        /// </summary>
        public abstract void Compress(System.IO.Stream sin, System.IO.Stream sout);
        public virtual void Compress(string filein, string fileout)
        {
            // If fileout cannot be created, the outer using still disposes the input stream that
            // was already opened.
            using (var sin = File.OpenRead(filein))
            using (var sout = File.Create(fileout))
            {
                this.Compress(sin, sout);
            }
        }

        /// <summary>
        /// 解压内容
        /// </summary>
        public abstract void Decompress(System.IO.Stream sin, System.IO.Stream sout);
        public virtual void Decompress(string filein, string fileout)
        {
            using (var sin = File.OpenRead(filein))
            using (var sout = File.Create(fileout))
            {
                this.Decompress(sin, sout);
            }
        }
    }
}
