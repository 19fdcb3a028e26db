/*
 * Scans the template parts of a package for tags that match an operator regex and collects the tag
 * names it finds. The public constructor wraps the package in an ImagePackageWriter and picks
 * parts by content type. The private constructor reuses the parent's writer, pattern, helpers and
 * shared string table for a given list of parts. Both constructors load the parts into the cache,
 * populate a SheetBuilder, then run FilterParts and Initialize in that order. FilterParts calls
 * ReplaceFields on each part, which sets the Current* fields and fills TagMap through
 * TagHelper.ParseTags with TryProcessMatch as callback; Initialize then builds TagNames from
 * TagMap and from the writer tags of the indexer sections.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using ELVIVEX.Templater;

namespace Templating {
    sealed internal partial class TemplateRenderer : ITemplater {
        /// <summary>
        /// Child renderers are given this same instance, so PartIndexes, Replacements and TagCache
        /// are shared between a parent and its children.
        /// </summary>
        private readonly ImagePackageWriter Source;
        private readonly System.Func<object, string, string[], object>[] Helpers;
        private readonly System.Text.RegularExpressions.Regex Pattern;
        private readonly CancellationToken CancelToken;
        private readonly int MaxDepth;
        private readonly ITemplate Options;
        /// <summary>
        /// Set once by Initialize from the count of TagMap.
        /// </summary>
        private int TotalTags;
        /// <summary>
        /// Holds the shared empty static array until Initialize replaces it.
        /// </summary>
        private string[] TagNames = DefaultTags;
        /// <summary>
        /// Holds the TagMap keys first, then any section writer tags not already present, in
        /// first-seen order.
        /// </summary>
        private readonly List<string> TagList = new List<string>();
        /// <summary>
        /// Keyed by tag name; TagHelper.ParseTags fills it during ReplaceFields, so it is complete
        /// only after FilterParts has run.
        /// </summary>
        private readonly Dictionary<string, SlidingBuffer<DocumentPartWriter>> TagMap = new Dictionary<string, SlidingBuffer<DocumentPartWriter>>();
        private readonly List<PartDocument> Parts;
        private readonly PackageIndexer.PartSection[] Fragments;
        private readonly SharedStringTable Parser;
        private readonly SheetBuilder Binder;
        private readonly PartIndex Cache = new PartIndex();
        private readonly List<TemplateRenderer> Children = new List<TemplateRenderer>(0);
        private readonly List<SourceElement> Bindings = new List<SourceElement>();
        /// <summary>
        /// Starts at 1 and is appended to Prefix for each part when iterables are extracted, so
        /// parts get Prefix followed by 1, then 2, and so on.
        /// </summary>
        private int counter = 1;
        private static readonly char[] Separators;
        /// <summary>
        /// A reusable buffer that ReplaceFields clears at the start of each part.
        /// </summary>
        private readonly List<XElement> Nodes = new List<XElement>(128);
        /// <summary>
        /// This and the Current* fields below hold per-part state that ReplaceFields sets before it
        /// calls TagHelper.ParseTags.
        /// </summary>
        private int CurrentIndex;
        private PackagePart CurrentPart;
        private string[] Arguments;
        private RangeReference CurrentImage;
        private DocumentPartWriter CurrentSection;
        private XElement CurrentElement;
        private PartBuilder.SegmentEntry CurrentItem;
        private PartSynchronizer.SyncEntry CurrentLayout;
        private PartRewriter.ShapeNode CurrentStyle;
        private HashSet<string> Excluded;
        private static readonly string Prefix;
        private static readonly string[] DefaultTags;
        private string CurrentName;
        private SlidingBuffer<DocumentPartWriter> CurrentEntry;
        private static readonly XmlFragment[] DefaultParts;
        private readonly List<DocumentPartWriter> Sections = new List<DocumentPartWriter>(16);
        private static readonly string Suffix;
        private readonly HashSet<PartLinkSet> SeenParts = new HashSet<PartLinkSet>();
        private readonly HashSet<XmlFragment> SeenFonts = new HashSet<XmlFragment>();
        private readonly List<RangeReference> Images = new List<RangeReference>();
        private int Limit = 1000;

        static TemplateRenderer() {
            // Prefix names a writer without path values and Suffix labels a split, as in
            // TemplateEngine and DocumentTemplater; Separators are the sheet-name characters that
            // AttributeValueSetter rejects.
            Prefix = StringTable.jbq(15268);
            Suffix = StringTable.jbq(14374);
            Separators = StringTable.jbq(93000).ToCharArray();
            DefaultTags = new string[0];
            DefaultParts = new XmlFragment[0];
        }

        internal Uri BaseUri() {
            return Source.Indexer.PartUri();
        }

        internal Uri ContextUri() {
            return (Uri)GetPackageIndex(Source);
        }

        public TemplateRenderer(Package package, Func<object, string, string[], object>[] funcs,
                Regex operatorRegex, CancellationToken cancellationToken, int maxOperatorLength,
                int expectedReplacementsPerPart, Func<XDocument, ImageInfo> imageInfoProvider, ITemplate reporter,
                bool ignoreErrors, Options options) {
            StartupGuard.Prepare();
            var comparer = new PartUriComparer();
            Source = new ImagePackageWriter(package, operatorRegex, funcs, cancellationToken, maxOperatorLength,
                expectedReplacementsPerPart, imageInfoProvider, reporter, ignoreErrors, options);
            Helpers = funcs;
            Pattern = operatorRegex;
            CancelToken = cancellationToken;
            MaxDepth = maxOperatorLength;
            Options = reporter;
            // Only parts of this content type become template parts; the parts of the other
            // content types go to Binder.Populate.
            var parts = Source.GetPartsByContentType(StringTable.jbq(40236)).ToList();
            Parser = new SharedStringTable(Source.GetPartsByContentType, cancellationToken);
            Parts = ToTemplateParts(parts).ToList();
            // The indexer is assigned to the comparer before Parts.Sort, because CompareUris is
            // called during the sort.
            comparer.sheet = Source.Indexer;
            Parts.Sort(comparer.CompareUris);
            // The parts are cached in sorted order, before a SheetBuilder is built over the cache.
            Cache.LoadDocuments(Parts);
            Binder = new SheetBuilder(Source.Indexer, Cache, cancellationToken);
            Binder.Populate(Parts, Source.GetPartsByContentType(StringTable.jbq(11858)),
                Source.GetPartsByContentType(StringTable.jbq(40648)),
                Source.GetPartsByContentType(StringTable.jbq(39186)), Source.GetPartsByContentType(StringTable.jbq(40832)),
                Source.GetPartsByContentType(StringTable.jbq(14806)), Source.GetPartsByContentType(StringTable.jbq(41068)),
                Source.GetPartsByContentType(StringTable.jbq(41296)));
            Fragments = Source.Indexer.Sections;
            // With null iterables and false, every part gets null arguments and is parsed as a
            // root iteration.
            FilterParts(Parts, null, false);
            // Runs after FilterParts because it reads the TagMap that FilterParts filled.
            Initialize();
        }

        /// <summary>
        /// Builds a renderer for a subset of parts. Unlike the public constructor, it keeps the
        /// given part order without sorting and takes the reporter as a parameter instead of from
        /// the parent.
        /// </summary>
        private TemplateRenderer(TemplateRenderer parent, List<PackagePart> partsToProcess, IEnumerable<PackagePart> partsLeftForCopying,
                IEnumerable<PackagePart> partsLeftForCoalescing, IEnumerable<PackagePart> partsLeftForCondition,
                IEnumerable<PackagePart> partsLeftForSpecialRows, IEnumerable<PackagePart> partsLeftForRemovingRows,
                IEnumerable<PackagePart> partsLeftForRemovingTablesWithoutPrefixedColDel,
                IEnumerable<PackagePart> partsLeftForRemovingTableWithSpecialPrograms, ITemplate reporter) {
            StartupGuard.Prepare();
            Source = parent.Source;
            Helpers = parent.Helpers;
            Pattern = parent.Pattern;
            CancelToken = parent.CancelToken;
            MaxDepth = parent.MaxDepth;
            this.Parser = parent.Parser;
            this.Options = reporter;
            Parts = ToTemplateParts(partsToProcess).ToList();
            Cache.LoadDocuments(Parts);
            Binder = new SheetBuilder(Source.Indexer, Cache, CancelToken);
            Binder.Populate(Parts, partsLeftForCopying, partsLeftForCoalescing, partsLeftForCondition,
                partsLeftForSpecialRows, partsLeftForRemovingRows, partsLeftForRemovingTablesWithoutPrefixedColDel,
                partsLeftForRemovingTableWithSpecialPrograms);
            Fragments = Source.Indexer.Sections;
            FilterParts(Parts, null, false);
            Initialize();
        }

        private void FilterParts(List<PartDocument> catalogs, HashSet<string> iterables,
                bool extractIterableFromRuleComment) {
            var relManager = Source.Indexer;
            // This fills the index for every part of this renderer before any part is processed,
            // because ReplaceFields reads Source.PartIndexes for the part it is working on.
            foreach (var catalog in this.Parts) {
                // Relies on this.Parts holding the same parts as catalogs, which both constructors
                // ensure by passing Parts.
                Source.PartIndexes[catalog.Part] = relManager.IndexOfId(relManager.GetIdForUri(catalog.Part.Uri));
            }
            var filter = new VisitedPartFilter();
            filter.visited = new HashSet<PackagePart>();
            foreach (var part in catalogs) {
                string[] args;
                if (!extractIterableFromRuleComment) {
                    args = null;
                } else {
                    args = new[] { Prefix + (counter++) };
                }
                var rm = Binder.GetSheet(part.Part);
                var replacementsInPart = ReplaceFields(rm, iterables, args);
                // A part counts as visited only if it produced at least one match.
                if (replacementsInPart > 0) {
                    filter.visited.Add(part.Part);
                }
            }
            // Runs as a separate pass after every part has been parsed, so the visited set is
            // complete when hyperlinks are filtered.
            foreach (var catalog in catalogs) {
                var relationships = relManager.GetHyperlinks(catalog.Part);
                // Drops each hyperlink entry that the filter reports as unvisited.
                relationships.RemoveAll(filter.IsUnvisited);
            }
        }

        private void Initialize() {
            foreach (var iterable in TagMap.Values) {
                InitializeList(iterable);
            }
            // Groups are applied only after each list has been initialised.
            Binder.ApplyGroups(TagMap.Values);
            TotalTags = GetDictionaryCount(TagMap);
            TagList.AddRange(TagMap.Keys);
            // For example, TagMap keys {a, b} and section tags {b, c} give TagList a, b, c.
            if (Fragments.Length > 0) {
                var newIterations = new HashSet<string>(TagMap.Keys);
                foreach (var catalogOperation in Fragments) {
                    foreach (var iterable in catalogOperation.Writer.Tags) {
                        if (!newIterations.Add(iterable)) continue;
                        TagList.Add(iterable);
                    }
                }
            }
            TagNames = (string[])ToArrayOfStrings(TagList);
        }

        /// <summary>
        /// The Select is lazy; callers force it with ToList.
        /// </summary>
        private static IEnumerable<PartDocument> ToTemplateParts(IEnumerable<PackagePart> parts) {
            return parts.Select<PackagePart, PartDocument>(WrapPart);
        }

        /// <summary>
        /// Returns the number of matches in one part: the matches in the child id attribute text,
        /// plus those in the extra elements and in each block entry. The same total is passed to
        /// rm.SetMode.
        /// </summary>
        private int ReplaceFields(PartBuilder rm, HashSet<string> iterables,
                string[] extraIteratedValuesIfNeeded) {
            var setter = new AttributeValueSetter();
            setter.context = this;
            var curPart = rm.Source.Part;
            var curPartIndex = Source.PartIndexes[curPart];
            setter.sheet = Source.Indexer;
            CurrentIndex = curPartIndex;
            CurrentPart = curPart;
            CurrentItem = null;
            CurrentImage = null;
            Excluded = iterables;
            var booleanConditions = this.Nodes;
            booleanConditions.Clear();
            // Null extra values mark the top-level pass; FilterParts passes non-null values only
            // when it extracts iterables.
            bool isRootIteration = extraIteratedValuesIfNeeded == null;
            // This local counter is separate from the counter field that FilterParts increments.
            int counter = 0;
            setter.attribute = setter.sheet.GetChildIdAttribute(curPartIndex);
            setter.sourceAttribute = setter.attribute.Parent.Attribute(StringTable.jbq(18006));
            var text = setter.sheet.GetChildIdValue(curPartIndex);
            // The attribute is bound and parsed only when its text matches the pattern; otherwise
            // only the extra elements and blocks are scanned.
            if (TagHelper.IsTagMatch(text, Pattern)) {
                var binding = new ValueBinding<XAttribute>(rm.Source.Document.Root, setter.attribute.Name, text,
                    setter.SetAttributeValue, setter.RemoveAttributes, setter.attribute);
                Bindings.Add(binding);
                // With extra values ["P1"], args has two items: the fixed first string, then "P1".
                // With null extra values, it has only the fixed string.
                var args = new string[extraIteratedValuesIfNeeded != null ? extraIteratedValuesIfNeeded.Length + 1 : 1];
                args[0] = StringTable.jbq(3610);
                if (extraIteratedValuesIfNeeded != null) Array.Copy(extraIteratedValuesIfNeeded, 0, args, 1, extraIteratedValuesIfNeeded.Length);
                Arguments = args;
                CurrentElement = binding;
                // This call always passes true for the root flag, whereas the extra elements pass
                // isRootIteration.
                counter += TagHelper.ParseTags<DocumentPartWriter>(Pattern, TagMap, text, Source.Replacements, Source.TagCache, true, TryProcessMatch);
            }
            // The fixed first argument applies only to the attribute text; the extra elements and
            // blocks see just the caller's values, which may be null.
            Arguments = extraIteratedValuesIfNeeded;
            foreach (var el in rm.ExtraElements) {
                CurrentElement = el;
                string scope = Parser.ReadText(el);
                counter += TagHelper.ParseTags<DocumentPartWriter>(Pattern, TagMap, scope, Source.Replacements, Source.TagCache, isRootIteration, TryProcessMatch);
            }
            for (var curBlock = rm.GetFirstNode(); curBlock != null; curBlock = curBlock.NextNode) {
                // Blocks without entries are skipped, but the walk continues through NextNode.
                if (curBlock.Entries == null) continue;
                foreach (var condition in curBlock.Entries) {
                    counter += ProcessFragment(condition, isRootIteration, rm, true);
                }
            }
            rm.SetMode(counter);
            return counter;
        }
    }
}
