using System;

namespace ELVIVEX.Templater
{
    /// <summary>
    /// Disposable, so a document opened through IDocumentFactory should be disposed when done.
    /// Process returns the same interface, so calls can be chained.
    /// </summary>
    public interface ITemplateDocument : IDisposable
    {
        /// <summary>
        /// DNT object for inteacting with the template
        /// </summary>
        ITemplater Templater { get; }

        /// <summary>
        /// Passes the data to the DNT for processing through the template
        /// </summary>
        /// <typeparam name="T">Type of data to process</typeparam>
        /// <param name="data">Data to process</param>
        ITemplateDocument Process<T>(T data);
    }
}
