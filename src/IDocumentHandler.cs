using System;
using System.IO;
using System.Threading;

namespace Templating
{
    /// <summary>
    /// Opens a template of the types it knows; null for any other type.
    /// </summary>
    internal interface IDocumentHandler
    {
        TemplateHost CreateHandler(Stream input, string extension, Func<Stream> createOutput, CancellationToken cancellation);
    }
}
