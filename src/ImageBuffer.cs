using System.IO;

namespace Templating
{
    internal sealed class ImageBuffer : MemoryStream
    {
    }
}
