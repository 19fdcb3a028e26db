/*
 * Runs one template fill over a document stream. The constructor asks each handler in turn for a
 * host that accepts the input and document type, keeps that host's templater and finishing
 * callback, then gets the output stream and checks it. Process binds the data through the document
 * context, or through a binder that does nothing, and tries the rule set's rules for that data
 * type until one reports it handled the data. Dispose passes the context's result to the finishing
 * callback, trims leftover bytes past the written position, and closes the input only when this
 * run owns it.
 */
using ELVIVEX.Templater;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Linq;
using System.Threading;

namespace Templating
{
    sealed class TemplateRun : ITemplateDocument
    {
        readonly TemplateRuleSet ruleSet;
        internal readonly DocumentContext context;
        readonly Stream input;
        readonly Stream output;
        readonly CancellationToken cancellationToken;
        Action<XElement> finish;
        bool disposeInput;

        static readonly TableBinder emptyBinder = new NullDataSink();
        public ITemplater Templater { get; private set; }

        public TemplateRun(DocumentContext documentContext, Stream input, string documentType, Func<Stream> outputProvider, CancellationToken cancellationToken, IEnumerable<IDocumentHandler> handlers, TemplateRuleSet ruleSet)
        {
            if (input == null || outputProvider == null)
                throw new ArgumentNullException("inputStreamProvider or outputStreamProvider");

            context = documentContext;
            this.input = input;
            this.cancellationToken = cancellationToken;

            // A stream left at its end, for example one that was just written, is rewound so the
            // handler reads the template from the start.
            if (input.CanSeek && input.Position == input.Length)
            {
                input.Position = 0;
            }

            // The templater is created before the output stream is requested here, so the handler
            // receives the provider itself rather than a stream.
            Templater = CreateTemplater(input, documentType, outputProvider, cancellationToken, out finish, handlers);
            this.ruleSet = ruleSet;

            output = outputProvider();
            if (output == null)
            {
                throw new ArgumentException("The output stream cannot be null.");
            }
            if (!output.CanWrite)
            {
                throw new ArgumentException("The output stream cannot be read-only.");
            }
            // When template and output are the same stream, rewinding makes the result overwrite
            // the template from the start; Dispose later cuts off any remaining old bytes.
            if (ReferenceEquals(input, output) && output.CanSeek)
            {
                output.Position = 0;
            }
        }

        /// <summary>
        /// Uses the opened file as template and output at once; Dispose closes it.
        /// </summary>
        public TemplateRun(DocumentContext documentContext, FileStream file, IEnumerable<IDocumentHandler> handlers, TemplateRuleSet ruleSet)
            : this(documentContext, file, Path.GetExtension(file.Name), new OutputBuffer { content = file }.GetContent, CancellationToken.None, handlers, ruleSet)
        {
            disposeInput = true;
        }

        /// <summary>
        /// Handlers are tried in sequence and the first non-null host wins; its element handler
        /// becomes the callback Dispose uses, and if no handler accepts the type, the run cannot be
        /// built.
        /// </summary>
        private ITemplater CreateTemplater(Stream input, string documentType, Func<Stream> outputProvider, CancellationToken token, out Action<XElement> finish, IEnumerable<IDocumentHandler> handlers)
        {
            foreach (IDocumentHandler handler in handlers)
            {
            	TemplateHost protocolHandler = handler.CreateHandler(input, documentType, outputProvider, token);
                if (protocolHandler != null)
                {
                    finish = protocolHandler.ElementHandler;
                    return protocolHandler.Templater;
                }
            }

            throw new NotSupportedException("No handler for the document type '" + (documentType ?? "NULL"));
        }

        public ITemplateDocument Process<T>(T data)
        {
            // Without a context, data is bound to a shared binder whose methods discard
            // everything.
            TableBinder binder = context != null ? context.Context(data) : emptyBinder;
            ExpansionRunner runner = new ExpansionRunner(Templater, binder, cancellationToken);

            // Rules are tried in the order the rule set returns them; the first Bind returning
            // true stops the loop, and if none does, the data has no effect.
            foreach (IRenderRule<T> rule in ruleSet.GetComponents<T>())
            {
                if (rule.Bind(string.Empty, runner, data, null))
                    break;
            }
            return this;
        }


        public void Dispose()
        {
            XElement xroot = null;
            if (finish != null)
            {
                if (context != null)
                {
                    xroot = context.Result();
                }
                // The callback still runs with a null root when there is no context.
                finish(xroot);

                // Truncation handles in-place output shorter than the template: with length 1000
                // and position 800 after finishing, the length becomes 800.
                if (output.CanSeek && output.Length != output.Position)
                {
                    output.SetLength(output.Position);
                }
            }
            // Only a document opened from a path owns its stream; a caller's stream stays open.
            if (disposeInput)
            {
                input.Dispose();
            }
        }

        /// <summary>
        /// Every method ignores its arguments, and AddValue returns the same instance so chained
        /// calls keep working.
        /// </summary>
        private class NullDataSink : TableBinder
        {
            public void Object(Type signature, Dictionary<string, Type> properties)
            {
            }

            public void IncludeFields(IEnumerable<string> fields)
            {
            }

            public void IncludeFieldsWhere(Func<string, bool> filter, Func<string, object> getValue)
            {
            }

            public void Table(DataColumnCollection columns)
            {
            }

            public void Table(IDataReader reader)
            {
            }

            public void DefineType(Type type, Dictionary<string, Type> properties)
            {
            }

            public TableBinder AddValue(string name, object value, string[] arguments)
            {
                return this;
            }
        }

        /// <summary>
        /// Holds the opened file so the output provider returns the very stream used as input.
        /// </summary>
        private sealed class OutputBuffer
        {
            public Stream content;

            public Stream GetContent()
            {
                return content;
            }
        }
    }
}
