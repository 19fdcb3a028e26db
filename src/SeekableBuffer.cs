using System.IO;

namespace Templating
{
    /// <summary>
    /// A seekable in-memory buffer: empty, or a copy of a stream's remaining content, positioned at its start.
    /// </summary>
    internal sealed class SeekableBuffer : MemoryStream
    {
        public SeekableBuffer()
        {
        }

        public SeekableBuffer(Stream source)
        {
            source.CopyTo(this);
            Position = 0;
        }
    }
}
