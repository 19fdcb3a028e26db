using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace ELVIVEX.Templater
{
    /// <summary>
    /// Fluent setup of the DNT: each option method returns the builder, and Build ends the chain
    /// with an IDocumentFactory.
    /// </summary>
    public interface IDocumentFactoryBuilder
    {
        /// <summary>
        /// Adds a navigation plugin that turns a value into a nested value.
        /// </summary>
        /// <param name="transformer">Plugin taking the parent, the value, the member name and the tag</param>
        IDocumentFactoryBuilder Include(Func<object, object, string, string, object> transformer);

        /// <summary>
        /// Adds a formatter that converts a value for a given metadata.
        /// </summary>
        /// <param name="formatter">Formatter taking the value and the metadata</param>
        IDocumentFactoryBuilder Include(Func<object, string, object> formatter);

        /// <summary>
        /// Adds a tag handler, asked in turn whether it handles a tag.
        /// </summary>
        /// <param name="handler">Handler taking the value, the metadata, the tag, its position and the DNT object</param>
        IDocumentFactoryBuilder Include(Func<object, string, string, int, ITemplater, Handled> handler);

        /// <summary>
        /// Adds a processor for data of type T, asked before the built-in ones.
        /// </summary>
        /// <typeparam name="T">Type of data the processor accepts</typeparam>
        /// <param name="processor">Processor taking the prefix, the DNT object and the data; true when it processed the data</param>
        IDocumentFactoryBuilder Include<T>(Func<string, ITemplater, T, bool> processor);

        /// <summary>
        /// Adds a low level plugin applied to values before they are written.
        /// </summary>
        /// <param name="plugin">Plugin taking the value, the metadata and the metadata's arguments</param>
        IDocumentFactoryBuilder Include(Func<object, string, string[], object> plugin);

        /// <summary>
        /// Uses one pattern for all tag patterns.
        /// </summary>
        /// <param name="pattern">Regular expression that matches a tag</param>
        IDocumentFactoryBuilder WithMatcher(string pattern);

        /// <summary>
        /// Uses a pattern for one tag pattern.
        /// </summary>
        /// <param name="pattern">Regular expression that matches a tag</param>
        /// <param name="tagPattern">Tag pattern to change</param>
        IDocumentFactoryBuilder WithMatcher(string pattern, TagPattern tagPattern);

        /// <summary>
        /// Limit of resizes done at once.
        /// </summary>
        /// <param name="limit">Positive limit</param>
        IDocumentFactoryBuilder ResizeLimit(int limit);

        /// <summary>
        /// Handler called with the tags that no processor handled.
        /// </summary>
        /// <param name="handler">Handler taking the prefix, the DNT object, the tags and the data</param>
        IDocumentFactoryBuilder OnUnprocessed(Action<string, ITemplater, IEnumerable<string>, object> handler);

        /// <summary>
        /// Use/Don't use the built-in navigation plugins.
        /// </summary>
        IDocumentFactoryBuilder BuiltInNavigation(bool enabled);

        /// <summary>
        /// Use/Don't use the built-in formatters.
        /// </summary>
        IDocumentFactoryBuilder BuiltInFormatters(bool enabled);

        /// <summary>
        /// Use/Don't use the built-in tag handlers.
        /// </summary>
        IDocumentFactoryBuilder BuiltInHandlers(bool enabled);

        /// <summary>
        /// Use/Don't use the built-in low level plugins.
        /// </summary>
        IDocumentFactoryBuilder BuiltInLowLevelPlugins(bool enabled);

        /// <summary>
        /// Limit of rows that are processed while streaming.
        /// </summary>
        /// <param name="limit">Limit of rows; 0 for no limit</param>
        IDocumentFactoryBuilder Streaming(int limit);

        /// <summary>
        /// Member that the DNT shall not read.
        /// </summary>
        IDocumentFactoryBuilder Blacklist(MemberInfo member);

        /// <summary>
        /// Converter from an SVG document to an image.
        /// </summary>
        IDocumentFactoryBuilder SvgConverter(Func<XDocument, ImageInfo> converter);

        /// <summary>
        /// Character that separates the levels of a navigated tag.
        /// </summary>
        IDocumentFactoryBuilder NavigateUsing(char value);

        /// <summary>
        /// Character that separates a navigated name from the rest of the tag.
        /// </summary>
        IDocumentFactoryBuilder NavigateSeparator(char value);

        /// <summary>
        /// Starts the spreadsheet configuration.
        /// </summary>
        ISpreadsheetConfigurationBuilder ConfigureSpreadsheet();

        /// <summary>
        /// Starts the configuration for the host program's editor.
        /// </summary>
        IEditorConfigurationBuilder ConfigureEditor();

        /// <summary>
        /// Signs the documents with the certificate.
        /// </summary>
        /// <param name="certificate">Certificate with a private key</param>
        IDocumentFactoryBuilder Sign(X509Certificate2 certificate);

        /// <summary>
        /// Creates the factory.
        /// </summary>
        IDocumentFactory Build();

        /// <summary>
        /// Creates the factory with the licence found at the given path or resource.
        /// </summary>
        /// <param name="source">Path of the licence file or name of the resource</param>
        IDocumentFactory Build(string source);

        /// <summary>
        /// Creates the factory with the given licence.
        /// </summary>
        /// <param name="first">Licence text</param>
        /// <param name="second">Licence signature</param>
        IDocumentFactory Build(string first, string second);
    }
}
