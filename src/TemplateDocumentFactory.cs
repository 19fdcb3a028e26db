/*
 * Opens template documents from a file path or from input and output streams by checking the
 * arguments and then calling the matching injected delegate. Each Open calls schemaFactory anew,
 * so every document gets its own DocumentContext.
 */
#region Using directives

using System;
using System.IO;
using System.Threading;
using ELVIVEX.Templater;

#endregion

namespace Templating
{
	sealed class TemplateDocumentFactory : IDocumentFactory
	{
		private readonly Func<DocumentContext> schemaFactory;
		private readonly Func<DocumentContext, string, ITemplateDocument> newTemplateDocument;
		private readonly Func<DocumentContext, Stream, string, Stream, CancellationToken, ITemplateDocument> newTemplateDocumentStream;
		
		#region IDocumentFactory Members
		
		public TemplateDocumentFactory(Func<DocumentContext> schemaFactory, Func<DocumentContext, string, ITemplateDocument> newTemplateDocument, Func<DocumentContext, Stream, string, Stream, CancellationToken, ITemplateDocument> newTemplateDocumentStream)
		{
			this.schemaFactory = schemaFactory;
			this.newTemplateDocument = newTemplateDocument;
			this.newTemplateDocumentStream = newTemplateDocumentStream;
		}
		
		public ITemplateDocument Open(string path)
		{
			// The existence check runs before schemaFactory, so a missing file throws
			// FileNotFoundException without creating a context.
			if (!File.Exists(path))
				throw new FileNotFoundException("Template file must exist so as to let templater know which data tables (and columns) are available. Otherwise there is nothing to substitute into templates!", path);

			return newTemplateDocument(schemaFactory(), path);
		}
		
		public ITemplateDocument Open(Stream input, string id, Stream output, CancellationToken cancellationToken)
		{
            if (input == null)
                throw new ArgumentNullException("Template stream is null. Templater machine cannot process streams without seekable underlying stream to it!");

            if (output == null)
                throw new ArgumentNullException("Output stream is null. Templater machine cannot process streams without underlying writable stream to it!");

            // The output must be writable; a read-only destination fails before any context is
            // created.
            if (!output.CanWrite)
                throw new ArgumentException("Destination stream is read-only. Templater machine cannot process streams without unsealed underlying stream to it!");

            // Seeking is required only when the same stream is both input and output; separate
            // streams may be forward-only.
            if (input == output && !input.CanSeek)
                throw new ArgumentException("Template stream cannot be sought. Templater machine cannot process streams without seekable underlying stream to it!");

            // The id and the cancellation token are forwarded unchanged to the stream delegate.
            return newTemplateDocumentStream(schemaFactory(), input, id, output, cancellationToken);
		}
		
		#endregion
	}
}
