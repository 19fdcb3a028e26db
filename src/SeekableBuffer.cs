using System.IO;

namespace Templating
{
    /// <summary>
    /// A seekable in-memory buffer: empty, or a copy of a stream's remaining content, positioned at its start.
    /// </summary>
    internal sealed class ImageBuffer : MemoryStream
    {
        public ImageBuffer()
        {
        }

        public ImageBuffer(Stream source)
        {
            source.CopyTo(this);
            Position = 0;
        }
    }
}
