/*
 * Collects template-engine settings through chained calls and turns them into a document factory.
 * Each setter checks its argument, stores it in a field or list and returns the builder, while the
 * spreadsheet sub-builder keeps a reference back so its Configure call can return to the chain.
 * Build wires the stored settings into a fixed pipeline: one binder shared by the table, reader,
 * dictionary, section and sequence processors, a registry over all row fillers, and a BuildContext
 * whose methods become the factory's schema, file and stream creators. Built-in components are
 * found once, in the static constructor, by scanning assemblies for classes with public
 * parameterless constructors.
 */
namespace Templating
{
    using ELVIVEX.Templater;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography.X509Certificates;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;

    internal sealed class DocumentFactoryBuilder : IDocumentFactoryBuilder
    {
        /// <summary>
        /// Passed to GetConstructor so the static filters match only public constructors that take
        /// no arguments.
        /// </summary>
        private static Type[] emptyTypes = new Type[0];
        /// <summary>
        /// The three built-in lists are filled once by the static constructor and shared by every
        /// builder, so CreateFactory appends them to per-build copies and never changes them.
        /// </summary>
        private static readonly List<IValueTransformer> builtInTransformers;
        private static readonly List<IValueConverter> builtInConverters;
        private static readonly List<HandlerContract> builtInHandlers;
        /// <summary>
        /// Entries added through Include, kept in call order; they end up ahead of the built-ins in
        /// each build.
        /// </summary>
        private readonly List<IValueTransformer> transformers = new List<IValueTransformer>();
        private readonly List<IValueConverter> converters = new List<IValueConverter>();
        private readonly List<HandlerContract> handlers = new List<HandlerContract>();
        private readonly List<IRowFiller> processors = new List<IRowFiller>();
        private readonly List<Func<object, string, string[], object>> lowLevelPlugins = new List<Func<object, string, string[], object>>();
        /// <summary>
        /// All three tag styles start with the default pattern. WithMatcher replaces one or all of
        /// them, and CreateFactory compiles the three into one regex.
        /// </summary>
        private Dictionary<TagPattern, string> tagPatterns = new Dictionary<TagPattern, string> { { TagPattern.BRACKETS, TemplateTag.DefaultPattern }, { TagPattern.BRACES, TemplateTag.DefaultPattern }, { TagPattern.CHEVRONS, TemplateTag.DefaultPattern } };
        /// <summary>
        /// ResizeLimit accepts only positive values; the value goes unchanged to the
        /// ProcessorFactory.
        /// </summary>
        private int resizeLimit = 8;
        /// <summary>
        /// OnUnprocessed replaces this default. The same instance is shared by the binder and by
        /// the table, reader, dictionary, section and sequence processors of a build.
        /// </summary>
        private UnprocessedHandler unprocessedHandler = new MetadataProcessor();
        private bool useBuiltInNavigation = true;
        private bool useBuiltInFormatters = true;
        private bool useBuiltInHandlers = true;
        private bool useBuiltInLowLevelPlugins = true;
        /// <summary>
        /// Streaming(0) stores int.MaxValue here instead of zero.
        /// </summary>
        private int streamingLimit = 16384;
        /// <summary>
        /// A set, so blacklisting the same member twice keeps one entry. It is read by both the
        /// binder and every schema that CreateSchema makes.
        /// </summary>
        private readonly HashSet<MemberInfo> blacklist = new HashSet<MemberInfo>();
        private Func<XDocument, ImageInfo> svgConverter;
        private EditorConfigurationBuilder editorBuilder;
        /// <summary>
        /// Any value other than '.' makes CreateFactory replace the built-in NestedTagHandler with
        /// one built for this character.
        /// </summary>
        private char navigationChar = '.';
        /// <summary>
        /// Stays '\0' until NavigateSeparator is called; given to the binder and to each
        /// DocumentContext.
        /// </summary>
        private char navigationSeparator;
        /// <summary>
        /// Set only through Sign, which demands a private key. Whether it is null decides the
        /// signing flag given to the resource loader.
        /// </summary>
        private X509Certificate2 certificate;
        /// <summary>
        /// Null until ConfigureSpreadsheet is called, in which case CreateFactory uses
        /// Options.Default.
        /// </summary>
        private SpreadsheetConfigurator spreadsheetBuilder;

        /// <summary>
        /// Turns the collected settings into a factory. Built-in transformers, converters, handlers
        /// and plugins are appended after the ones added through Include, so user entries come
        /// first in every list. Each build appends to its own copies, so the builder's lists keep
        /// only the included entries and can be built again.
        /// </summary>
        private IDocumentFactory CreateFactory(string first, string second, string source)
        {
            try
            {
                List<IValueTransformer> transformers = new List<IValueTransformer>(this.transformers);
                List<IValueConverter> converters = new List<IValueConverter>(this.converters);
                List<HandlerContract> handlers = new List<HandlerContract>(this.handlers);
                List<IRowFiller> processors = new List<IRowFiller>(this.processors);
                List<Func<object, string, string[], object>> lowLevelPlugins = new List<Func<object, string, string[], object>>(this.lowLevelPlugins);
                // Holds the state the factory's delegates need after CreateFactory returns; its
                // resolver is filled in last, once the processors exist.
                BuildContext context = new BuildContext();
                context.owner = this;
                if (this.useBuiltInNavigation)
                {
                    transformers.AddRange(builtInTransformers);
                }
                if (this.useBuiltInFormatters)
                {
                    converters.AddRange(builtInConverters);
                }
                if (this.useBuiltInHandlers)
                {
                    handlers.AddRange(builtInHandlers);
                    // The replacement goes into the same list slot, so the handler keeps its place
                    // in the order. Example: NavigateUsing(':') yields a NestedTagHandler(':')
                    // where the built-in one stood.
                    if (this.navigationChar != '.')
                    {
                        int index = handlers.FindIndex(delegate(HandlerContract h)
                        {
                            return h is NestedTagHandler;
                        });
                        handlers[index] = new NestedTagHandler(this.navigationChar);
                    }
                }
                if (this.useBuiltInLowLevelPlugins)
                {
                    AddLowLevelPlugins(lowLevelPlugins);
                }
                // The three keys come from the field initializer and are never removed, so these
                // lookups find entries even when WithMatcher was never called.
                Regex matcher = TemplateTag.BuildPattern(this.tagPatterns[TagPattern.BRACKETS], this.tagPatterns[TagPattern.BRACES], this.tagPatterns[TagPattern.CHEVRONS]);
                // The spreadsheet options are read at build time, so changes made through the
                // configurator before Build are included.
                Options options = (this.spreadsheetBuilder == null) ? Options.Default : this.spreadsheetBuilder.BuildSpreadsheetOptions();
                EditorConfigurationBuilder editor = this.editorBuilder;
                // Decided once per build. CreateSchema, however, reads the builder's blacklist,
                // editor builder and separator when it runs.
                context.EditorEnabled = editor != null && editor.Configured;
                // One ProcessorFactory serves the whole factory. The loader is told whether an
                // editor and a certificate are set and receives the first, second and source
                // arguments chosen by the Build overload.
                context.sources = new ProcessorFactory[] { new ProcessorFactory(new SignedResourceLoader(this.editorBuilder != null, this.certificate != null, first, second, source), this.editorBuilder, lowLevelPlugins.ToArray(), matcher, this.resizeLimit, this.streamingLimit, this.svgConverter, this.certificate, options) };
                // The binder gets context.GetResolver as a delegate rather than a resolver. The
                // registry is only created below, from a list that includes this binder, so
                // it cannot be passed in directly here.
                TemplateBinder binder = new TemplateBinder(context.GetResolver, transformers, converters, handlers, this.unprocessedHandler, this.blacklist, this.navigationChar, this.navigationSeparator);
                // The processors are nested: the dataset processor wraps the table processor, the
                // section renderer uses the dictionary templater, and the sequence expander uses
                // the section renderer.
                DataRowFiller rowFiller = new DataRowFiller(binder);
                TableProcessor tableProcessor = new TableProcessor(binder, this.unprocessedHandler);
                DataSetTemplateProcessor dataSetProcessor = new DataSetTemplateProcessor(tableProcessor);
                ReaderTemplateFiller readerFiller = new ReaderTemplateFiller(binder, this.unprocessedHandler, this.streamingLimit);
                DictionaryTemplater dictionaryTemplater = new DictionaryTemplater(binder, transformers, this.unprocessedHandler);
                SectionRenderer sectionRenderer = new SectionRenderer(binder, dictionaryTemplater, this.unprocessedHandler, this.streamingLimit);
                SequenceExpander sequenceExpander = new SequenceExpander(binder, sectionRenderer, this.unprocessedHandler, this.streamingLimit);
                // These built-in fillers follow the user processors copied earlier, with the
                // binder last; the registry receives them in this order.
                IRowFiller[] processorArray = new IRowFiller[] { dataSetProcessor, tableProcessor, readerFiller, dictionaryTemplater, sequenceExpander, rowFiller, binder };
                processors.AddRange(processorArray);
                // Until this assignment GetResolver returns null, so the binder's delegate only
                // yields the registry once this line has run.
                context.resolver = new ComponentRegistry(processors);
                // The factory holds delegates bound to this one context, so every document it
                // creates shares the same sources and resolver.
                return new TemplateDocumentFactory(context.CreateSchema, context.CreateDocument, context.CreateStreamDocument);
            }
            catch (TypeInitializationException exception)
            {
                // Only a type-load failure wrapped by a type initializer is rewritten; every other
                // exception leaves unchanged.
                ReflectionTypeLoadException inner = exception.InnerException as ReflectionTypeLoadException;
                // A bare throw keeps the original exception and stack trace when there are no
                // loader exceptions to report.
                if (inner == null || inner.LoaderExceptions == null || inner.LoaderExceptions.Length <= 0)
                {
                    throw;
                }
                // Takes the FileName of each file-not-found loader exception, cuts it at the first
                // comma and removes duplicates before joining. Example: "Foo, Culture=neutral"
                // twice yields just "Foo".
                string missing = string.Join(StringTable.jbq(4558), Enumerable.ToArray<string>(Enumerable.Distinct<string>(Enumerable.Select<FileNotFoundException, string>(Enumerable.OfType<FileNotFoundException>(inner.LoaderExceptions), _ => _.FileName.Split(new char[] { ',' })[0]))));
                // The new exception keeps the original Types and LoaderExceptions; a fixed
                // fallback text replaces the name list when none were found.
                throw new ReflectionTypeLoadException(inner.Types, inner.LoaderExceptions, StringTable.jbq(4572) + ((missing.Length > 0) ? missing : StringTable.jbq(4668)));
            }
        }

        public IDocumentFactoryBuilder Include(Func<object, object, string, string, object> transformer)
        {
            // Null is rejected here, at configuration time, rather than when a template is
            // rendered.
            if (transformer == null)
            {
                throw new ArgumentNullException(StringTable.jbq(4712));
            }
            // The adapter lets a plain delegate sit in the transformer list beside the built-in
            // transformer classes.
            this.transformers.Add(new IncludeFuncAdapter(transformer));
            return this;
        }

        public IDocumentFactoryBuilder Include(Func<object, string, object> formatter)
        {
            if (formatter == null)
            {
                throw new ArgumentNullException(StringTable.jbq(4780));
            }
            // Wrapped so it can sit among the built-in converters, ahead of them in each build.
            this.converters.Add(new FormatterFuncAdapter(formatter));
            return this;
        }

        public IDocumentFactoryBuilder Include(Func<object, string, string, int, ITemplater, Handled> handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(StringTable.jbq(4848));
            }
            // Added handlers precede the built-ins, so when NestedTagHandler is swapped its index
            // still points past them.
            this.handlers.Add(new HandlerFuncAdapter(handler));
            return this;
        }

        public IDocumentFactoryBuilder Include<T0>(Func<string, ITemplater, T0, bool> processor)
        {
            if (processor == null)
            {
                throw new ArgumentNullException(StringTable.jbq(4910));
            }
            // The adapter makes the delegate an IRowFiller, placed before the fixed built-in
            // fillers in each build.
            this.processors.Add(new PredicateAdapter<T0>(processor));
            return this;
        }

        public IDocumentFactoryBuilder Include(Func<object, string, string[], object> plugin)
        {
            if (plugin == null)
            {
                throw new ArgumentNullException(StringTable.jbq(4976));
            }
            // Stored as given; in each build it comes before the image plugin added by
            // AddLowLevelPlugins.
            this.lowLevelPlugins.Add(plugin);
            return this;
        }

        public IDocumentFactoryBuilder WithMatcher(string pattern)
        {
            int index = 0;
            if (pattern == null)
            {
                throw new ArgumentNullException(StringTable.jbq(5038));
            }
            // The keys are copied to an array first, so the loop never writes to the dictionary
            // while enumerating its own key collection.
            TagPattern[] patternArray = this.tagPatterns.Keys.ToArray<TagPattern>();
            while (index < patternArray.Length)
            {
                TagPattern key = patternArray[index];
                this.tagPatterns[key] = pattern;
                index++;
            }
            return this;
        }

        public IDocumentFactoryBuilder WithMatcher(string pattern, TagPattern tagPattern)
        {
            if (pattern == null)
            {
                throw new ArgumentNullException(StringTable.jbq(5038));
            }
            // Overwrites the pattern for one style and leaves the others as they were.
            this.tagPatterns[tagPattern] = pattern;
            return this;
        }

        public IDocumentFactoryBuilder ResizeLimit(int limit)
        {
            // Zero and negative limits are rejected, so the stored limit is always at least 1.
            if (limit <= 0)
            {
                throw new ArgumentOutOfRangeException(StringTable.jbq(5098));
            }
            this.resizeLimit = limit;
            return this;
        }

        public IDocumentFactoryBuilder OnUnprocessed(Action<string, ITemplater, IEnumerable<string>, object> handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(StringTable.jbq(5146));
            }
            // Replaces the previous handler, including the default, so only the last call takes
            // effect.
            this.unprocessedHandler = new UnprocessedAdapter(handler);
            return this;
        }

        public IDocumentFactoryBuilder BuiltInNavigation(bool enabled)
        {
            // Read only at build time; false leaves only the transformers added through Include.
            this.useBuiltInNavigation = enabled;
            return this;
        }

        public IDocumentFactoryBuilder BuiltInFormatters(bool enabled)
        {
            this.useBuiltInFormatters = enabled;
            return this;
        }

        public IDocumentFactoryBuilder BuiltInHandlers(bool enabled)
        {
            this.useBuiltInHandlers = enabled;
            return this;
        }

        public IDocumentFactoryBuilder BuiltInLowLevelPlugins(bool enabled)
        {
            this.useBuiltInLowLevelPlugins = enabled;
            return this;
        }

        public IDocumentFactoryBuilder Streaming(int limit)
        {
            if (limit < 0)
            {
                throw new ArgumentOutOfRangeException(StringTable.jbq(5226));
            }
            // Zero means no limit. Example: Streaming(0) stores int.MaxValue, while
            // Streaming(4096) stores 4096.
            this.streamingLimit = (limit == 0) ? int.MaxValue : limit;
            return this;
        }

        public IDocumentFactoryBuilder Blacklist(MemberInfo member)
        {
            if (member == null)
            {
                throw new ArgumentNullException(StringTable.jbq(5330));
            }
            // Members can only be added; there is no way to take one back out.
            this.blacklist.Add(member);
            return this;
        }

        public IDocumentFactoryBuilder SvgConverter(Func<XDocument, ImageInfo> converter)
        {
            // No null check, so passing null clears a converter set earlier.
            this.svgConverter = converter;
            return this;
        }

        public IDocumentFactoryBuilder NavigateUsing(char value)
        {
            this.navigationChar = value;
            return this;
        }

        public IDocumentFactoryBuilder NavigateSeparator(char value)
        {
            this.navigationSeparator = value;
            return this;
        }

        public ISpreadsheetConfigurationBuilder ConfigureSpreadsheet()
        {
            // Each call makes a fresh configurator, so settings from an earlier
            // ConfigureSpreadsheet call are dropped.
            this.spreadsheetBuilder = new SpreadsheetConfigurator(this);
            return this.spreadsheetBuilder;
        }

        public IEditorConfigurationBuilder ConfigureEditor()
        {
            // A new editor builder replaces any earlier one; CreateSchema reads whichever one is
            // stored when it runs.
            this.editorBuilder = new EditorConfigurationBuilder(this);
            return this.editorBuilder;
        }

        public IDocumentFactoryBuilder Sign(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(StringTable.jbq(5374));
            }
            // A certificate without a private key is refused, so a stored certificate always has
            // one.
            if (!certificate.HasPrivateKey)
            {
                throw new ArgumentException(StringTable.jbq(5428));
            }
            this.certificate = certificate;
            return this;
        }

        public IDocumentFactory Build()
        {
            // Supplies a default source with no first or second value.
            return this.CreateFactory(null, null, StringTable.jbq(5502));
        }

        public IDocumentFactory Build(string source)
        {
            // A null source falls back to the same default that the parameterless Build uses.
            return this.CreateFactory(null, null, source ?? StringTable.jbq(5502));
        }

        public IDocumentFactory Build(string first, string second)
        {
            // The source is null here, and the loader gets the two given values instead.
            return this.CreateFactory(first, second, null);
        }

        private static void AddLowLevelPlugins(List<Func<object, string, string[], object>> plugins)
        {
            try
            {
                // Any PlatformNotSupportedException raised while adding the image plugin is
                // rethrown with a message of its own, keeping the original as the inner exception.
                plugins.Add(ImageCodecs.NormalizeImage);
            }
            catch (PlatformNotSupportedException exception)
            {
                throw new PlatformNotSupportedException(StringTable.jbq(5532), exception);
            }
        }

        static DocumentFactoryBuilder()
        {
            // Each scan covers the assembly that defines the contract. It keeps classes assignable
            // to it that have a public parameterless constructor, and creates one instance of
            // each, in GetTypes order. GetTypes throws ReflectionTypeLoadException when a type in
            // the assembly cannot be loaded.
            Type[] transformerTypes = typeof(IValueTransformer).Assembly.GetTypes();
            builtInTransformers = new List<IValueTransformer>(Enumerable.Select<Type, IValueTransformer>(Enumerable.Where<Type>(transformerTypes, delegate(Type type)
            {
                if (!typeof(IValueTransformer).IsAssignableFrom(type))
                {
                    return false;
                }
                if (!type.IsClass)
                {
                    return false;
                }
                return type.GetConstructor(emptyTypes) != null;
            }), delegate(Type type)
            {
                return (IValueTransformer) Activator.CreateInstance(type);
            }));
            Type[] converterTypes = typeof(IValueConverter).Assembly.GetTypes();
            builtInConverters = new List<IValueConverter>(Enumerable.Select<Type, IValueConverter>(Enumerable.Where<Type>(converterTypes, delegate(Type type)
            {
                if (!typeof(IValueConverter).IsAssignableFrom(type))
                {
                    return false;
                }
                if (!type.IsClass)
                {
                    return false;
                }
                return type.GetConstructor(emptyTypes) != null;
            }), delegate(Type type)
            {
                return (IValueConverter) Activator.CreateInstance(type);
            }));
            Type[] handlerTypes = typeof(HandlerContract).Assembly.GetTypes();
            builtInHandlers = new List<HandlerContract>(Enumerable.Select<Type, HandlerContract>(Enumerable.Where<Type>(handlerTypes, delegate(Type type)
            {
                if (!typeof(HandlerContract).IsAssignableFrom(type))
                {
                    return false;
                }
                if (!type.IsClass)
                {
                    return false;
                }
                return type.GetConstructor(emptyTypes) != null;
            }), delegate(Type type)
            {
                return (HandlerContract) Activator.CreateInstance(type);
            }));
        }

        /// <summary>
        /// Turns a four-argument delegate into a transformer; the interface is implemented
        /// explicitly, so the call is only reachable through IValueTransformer.
        /// </summary>
        private class IncludeFuncAdapter : IValueTransformer
        {
            private readonly Func<object, object, string, string, object> func;

            public IncludeFuncAdapter(Func<object, object, string, string, object> func)
            {
                this.func = func;
            }

            object IValueTransformer.Transform(object source, object value, string name, string format)
            {
                return this.func(source, value, name, format);
            }
        }

        /// <summary>
        /// Passes the value and format straight to the delegate and returns whatever it yields.
        /// </summary>
        private class FormatterFuncAdapter : IValueConverter
        {
            private readonly Func<object, string, object> func;

            public FormatterFuncAdapter(Func<object, string, object> func)
            {
                this.func = func;
            }

            object IValueConverter.ConvertValue(object value, string format)
            {
                return this.func(value, format);
            }
        }

        /// <summary>
        /// Forwards all five handler arguments in order and returns the delegate's Handled result
        /// unchanged.
        /// </summary>
        private class HandlerFuncAdapter : HandlerContract
        {
            private readonly Func<object, string, string, int, ITemplater, Handled> func;

            public HandlerFuncAdapter(Func<object, string, string, int, ITemplater, Handled> func)
            {
                this.func = func;
            }

            Handled HandlerContract.Handle(object value, string metadata, string tag, int position, ITemplater templater)
            {
                return this.func(value, metadata, tag, position, templater);
            }
        }

        /// <summary>
        /// Lets a plain action stand in for the unprocessed-tag handler, forwarding the prefix,
        /// templater, tags and data as they come.
        /// </summary>
        private class UnprocessedAdapter : UnprocessedHandler
        {
            private readonly Action<string, ITemplater, IEnumerable<string>, object> action;

            public UnprocessedAdapter(Action<string, ITemplater, IEnumerable<string>, object> action)
            {
                this.action = action;
            }

            void UnprocessedHandler.OnUnprocessed(string prefix, ITemplater templater, IEnumerable<string> tags, object data)
            {
                this.action(prefix, templater, tags, data);
            }
        }

        /// <summary>
        /// Exposes a typed predicate as a render rule; Bind passes the runner's templater and
        /// ignores replaceAll.
        /// </summary>
        private class PredicateAdapter<T0> : IRenderRule<T0>, IRowFiller
        {
            private Func<string, ITemplater, T0, bool> predicate;

            public PredicateAdapter(Func<string, ITemplater, T0, bool> predicate)
            {
                this.predicate = predicate;
            }

            public bool Bind(string prefix, ExpansionRunner runner, T0 value, bool? replaceAll)
            {
                return this.predicate(prefix, runner.templater, value);
            }
        }

        private class SpreadsheetConfigurator : ISpreadsheetConfigurationBuilder
        {
            private readonly DocumentFactoryBuilder owner;
            /// <summary>
            /// -1 is the starting value and the lowest that NewSheetsLimit accepts.
            /// </summary>
            private int sheetsLimit;
            private bool formulaWarnings;

            public int ReadSheetsLimit()
            {
                return this.sheetsLimit;
            }

            private void WriteSheetsLimit(int value)
            {
                this.sheetsLimit = value;
            }

            public bool ReadFormulaWarnings()
            {
                return this.formulaWarnings;
            }

            private void WriteFormulaWarnings(bool value)
            {
                this.formulaWarnings = value;
            }

            public SpreadsheetConfigurator(DocumentFactoryBuilder owner)
            {
                this.owner = owner;
                this.WriteSheetsLimit(-1);
                this.WriteFormulaWarnings(false);
            }

            public ISpreadsheetConfigurationBuilder FormulaWarnings(bool enabled)
            {
                this.WriteFormulaWarnings(enabled);
                return this;
            }

            public ISpreadsheetConfigurationBuilder NewSheetsLimit(int limit)
            {
                // Values below -1 are rejected, so -1, zero and positive limits are stored.
                if (limit < -1)
                {
                    throw new ArgumentException(StringTable.jbq(5764));
                }
                this.WriteSheetsLimit(limit);
                return this;
            }

            public IDocumentFactoryBuilder Configure()
            {
                return this.owner;
            }

            /// <summary>
            /// Built from the current values on each CreateFactory call, so each build picks up the
            /// latest settings.
            /// </summary>
            public Options BuildSpreadsheetOptions()
            {
                return new Options(this.ReadSheetsLimit(), this.ReadFormulaWarnings());
            }
        }

        /// <summary>
        /// Per-build state that outlives CreateFactory; the factory's three creator delegates and
        /// the binder's resolver delegate all point at one instance.
        /// </summary>
        private sealed class BuildContext
        {
            public bool EditorEnabled;
            public ProcessorFactory[] sources;
            public TemplateRuleSet resolver;
            public DocumentFactoryBuilder owner;

            public TemplateRuleSet GetResolver()
            {
                return this.resolver;
            }

            public DocumentContext CreateSchema()
            {
                // With the editor off no schema is made, and callers get null.
                if (!this.EditorEnabled)
                {
                    return null;
                }
                return new DocumentContext(this.owner.blacklist, this.owner.editorBuilder.MetadataResolverFunc, this.owner.navigationSeparator);
            }

            public ITemplateDocument CreateDocument(DocumentContext schema, string file)
            {
                // The document owns the file; an open that fails (no handler for the type) closes it.
                FileStream stream = File.Open(file, FileMode.Open, FileAccess.ReadWrite);
                try
                {
                    // On success the stream belongs to the returned TemplateRun.
                    return new TemplateRun(schema, stream, this.sources, this.resolver);
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
            }

            public ITemplateDocument CreateStreamDocument(DocumentContext schema, Stream input, string ext, Stream output, CancellationToken cancelToken)
            {
                // The output stream is captured in a small holder whose method is handed to
                // TemplateRun, which gets the same stream back on each call; the input stream is
                // neither opened nor closed here.
                DocumentFactoryBuilder.BuildContext.StreamContext streamContext = new DocumentFactoryBuilder.BuildContext.StreamContext { owner = this };
                streamContext.output = output;
                return new TemplateRun(schema, input, ext, streamContext.GetOutputStream, cancelToken, this.sources, this.resolver);
            }

            internal sealed class StreamContext
            {
                public DocumentFactoryBuilder.BuildContext owner;
                public Stream output;

                public Stream GetOutputStream()
                {
                    return this.output;
                }
            }
        }
    }
}
