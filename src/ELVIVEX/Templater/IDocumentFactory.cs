using System.IO;
using System.Linq;
using System.Threading;

namespace ELVIVEX.Templater
{
    /// <summary>
    /// The interface for file loading, converting and preparing files for use by the DNT
    /// </summary>
    public interface IDocumentFactory
    {
        /// <summary>
        /// Opens a file in static mode
        /// </summary>
        /// <param name="path">Full path to the file for opening</param>
        ITemplateDocument Open(string path);

        /// <summary>
        /// Opens a file from stream in static mode
        /// </summary>
        /// <seealso cref="Open(string)"/>
        ITemplateDocument Open(Stream input, string extension, Stream output,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
