/*
 * Fills named tags in the XML parts of a document package. The constructor builds a
 * TemplateBuilder. It then scans each part's root for text, hyperlink, chart, note and attribute
 * nodes, joins their text, and lets TagHelper.ParseTags register DocumentTemplate occurrences into
 * tagMap, with one SlidingBuffer per tag name. Replace passes a value through every processor,
 * forwards it to the companion template and renders it into an occurrence. Resize removes or
 * repeats occurrences by deleting or copying list paragraphs, table rows, chart rows or body
 * blocks, then rescans each copy under a label prefix so the copies become new occurrences.
 * Scratch lists and textBuffer are instance fields reused by every scan, so one scan must finish
 * before another starts.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Templating
{
    internal sealed class DocumentTemplater : ELVIVEX.Templater.ITemplater
    {
        #region Fields

        /// <summary>
        /// Returned when a tag has no occurrence or no metadata. ExpandChart also passes it as the
        /// prefix, so chart rows register as non-null-prefix (copied) occurrences.
        /// </summary>
        private static readonly string[] EmptyArguments = new string[0];
        /// <summary>
        /// Shared empty sets that the position-based Resize uses in place of the sibling, table and
        /// chart sets when the tags are not structured. The count checks then read zero without
        /// allocating.
        /// </summary>
        private static readonly HashSet<XElement> EmptyElements = new HashSet<XElement>();
        private static readonly HashSet<ChartExpander> EmptyCharts = new HashSet<ChartExpander>();
        /// <summary>
        /// Orders elements by document position; used to sort table rows and ranges before their
        /// first and last members are taken.
        /// </summary>
        private static readonly DocumentOrderComparer DocumentOrder = new DocumentOrderComparer();
        /// <summary>
        /// Template for a paragraph with one run holding an empty text element. RemoveElements adds
        /// a new copy of it to each table cell that loses its last paragraph.
        /// </summary>
        private static readonly XElement EmptyParagraph = new XElement(WordXmlNames.Paragraph, new XElement(WordXmlNames.Run, new XElement(WordXmlNames.Text)));

        private readonly TemplateBuilder builder;
        /// <summary>
        /// Applied in array order by Process. Each processor receives the previous one's result,
        /// with the tag name and the occurrence's arguments.
        /// </summary>
        private readonly Func<object, string, string[], object>[] processors;
        private readonly Regex pattern;
        private readonly CancellationToken cancellation;
        /// <summary>
        /// Passed to TagHelper.CheckPositions whenever a resize would make more than one copy.
        /// </summary>
        private readonly int positionLimit;

        /// <summary>
        /// Holds the joined text of all tag-bearing nodes in one scan. Each ElementRef added
        /// alongside it keeps the order of its text, so a span of this text maps back to its nodes.
        /// The note setters also use it.
        /// </summary>
        private readonly StringBuilder textBuffer = new StringBuilder(4096);
        /// <summary>
        /// Receives a mirror of every Replace, Resize and Clone call, with the same processed
        /// values and counts.
        /// </summary>
        private readonly ITemplate companion;
        /// <summary>
        /// Maps each tag name to the buffer of its remaining occurrences. RemoveSameXPath and
        /// RemoveElements drop a name once its buffer is empty.
        /// </summary>
        private readonly Dictionary<string, SlidingBuffer<DocumentTemplate>> tagMap = new Dictionary<string, SlidingBuffer<DocumentTemplate>>();
        /// <summary>
        /// Starts at 1 and is incremented each time a label is built, so every label built in one
        /// templater gets a different number.
        /// </summary>
        private int labelCounter = 1;

        /// <summary>
        /// startMarker, blockStart, blockEnd and endMarkers are set only during a scan with no
        /// prefix. They bound the body region that ExpandBlocks copies from and that Register
        /// filters against. They are cleared when a removal with count 0 covers startMarker.
        /// </summary>
        private XElement startMarker;
        private XElement blockStart;
        private XElement blockEnd;
        private readonly List<XElement> endMarkers = new List<XElement>(0);

        /// <summary>
        /// Reused by every CollectTags call: one entry per node whose text was appended to
        /// textBuffer, in the same order.
        /// </summary>
        private readonly List<ElementRef> elementRefs = new List<ElementRef>(512);
        /// <summary>
        /// Counts CollectTags calls so that cancellation is polled once every 1024 calls rather
        /// than on each one.
        /// </summary>
        private int visitCount;

        /// <summary>
        /// Last node of the current scan. Register passes IsInLastElement, which reads this field,
        /// to InsertSorted.
        /// </summary>
        private XElement lastElement;
        private readonly TagRegistrar registrar;

        /// <summary>
        /// Cache for GetMetadata by index. Repeated lookups of the same name skip the dictionary.
        /// </summary>
        private string lastName;
        private SlidingBuffer<DocumentTemplate> lastBuffer;
        /// <summary>
        /// Scratch lists reused across calls. selectedTags is filled by TagHelper and then grown by
        /// CollectRelated, so it is overwritten by each Resize.
        /// </summary>
        private readonly List<DocumentTemplate> selectedTags = new List<DocumentTemplate>(16);
        private readonly List<XElement> rangeElements = new List<XElement>(16);
        private readonly List<DocumentTemplate> rangeTags = new List<DocumentTemplate>(16);
        private readonly List<XElement> removalBuffer = new List<XElement>();

        #endregion

        #region Constructors

        /// <summary>
        /// Builds the shared TemplateBuilder and registers the occurrences of every part. The tag
        /// buffers are initialized only after all parts have been scanned.
        /// </summary>
        public DocumentTemplater(Package package, Func<object, string, string[], object>[] processors, Regex pattern, CancellationToken cancellation, int positionLimit, int depth, Func<XDocument, ELVIVEX.Templater.ImageInfo> images, ITemplate companion)
        {
            builder = new TemplateBuilder(package, processors, pattern, cancellation, positionLimit, depth, images);
            this.processors = processors;
            this.pattern = pattern;
            this.cancellation = cancellation;
            this.positionLimit = positionLimit;
            this.companion = companion;
            registrar = new TagRegistrar(this);

            // A null prefix marks these as original occurrences and lets CollectTags look for the
            // block markers. Initialize has to follow the last part, because buffers are
            // initialized once they are complete.
            foreach (PartDocument part in builder.Parts) CollectTags(new[] { part.Document.Root }, null, part.Part, null);
            Initialize();
        }

        /// <summary>
        /// Copy used by Clone. It shares the builder, processors, pattern, token and limit with the
        /// source, but has its own companion, an empty tagMap and its own registrar. Clone fills
        /// the map afterwards.
        /// </summary>
        private DocumentTemplater(DocumentTemplater source, ITemplate companion)
        {
            this.builder = source.builder;
            this.processors = source.processors;
            this.pattern = source.pattern;
            this.cancellation = source.cancellation;
            this.positionLimit = source.positionLimit;
            this.companion = companion;

            // The registrar reads this instance's tagMap, markers and counters, so it must be
            // bound to the clone and not to the source.
            this.registrar = new TagRegistrar(this);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Names that currently have a buffer in tagMap.
        /// </summary>
        public IEnumerable<string> Tags
        {
            get { return tagMap.Keys; }
        }

        internal Uri BaseUri
        {
            get { return builder.MainPart.Part.Uri; }
        }

        internal Uri EngineUri
        {
            get { return builder.SourcePartUri; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the metadata of the tag with the given name.
        /// </summary>
        /// <param name="tag">name of tag</param>
        /// <param name="all">true for the names of all occurrences</param>
        public string[] GetMetadata(string tag, bool all)
        {
            // With all set, returns the names listed by the buffer. Otherwise returns the
            // arguments of the buffer's current occurrence. An unknown name or an empty buffer
            // yields EmptyArguments.
            SlidingBuffer<DocumentTemplate> buffer;
            if (!tagMap.TryGetValue(tag, out buffer))
                return EmptyArguments;
            if (all)
                return buffer.NameList();

            if (buffer.Available() != 0)
                return buffer.Current().Context.Arguments;

            return EmptyArguments;
        }

        /// <summary>
        /// Returns the metadata of the tag occurrence at the given position.
        /// </summary>
        /// <param name="tag">name of tag</param>
        /// <param name="index">position of the occurrence</param>
        public string[] GetMetadata(string tag, int index)
        {
            // Returns null for a null name or negative index instead of EmptyArguments, unlike the
            // other overload.
            if (tag == null || index < 0) return null;

            // A cache hit needs the same name and a non-null occurrence at that index. A miss
            // falls through to a fresh dictionary lookup.
            if (lastName == tag && lastBuffer != null)
            {
                var cached = lastBuffer.Peek(index);
                if (cached != null) return cached.keyParts;
            }

            // lastName is set before the lookup, so an unknown name leaves lastBuffer null and the
            // cache branch is skipped on the next call.
            lastName = tag;
            if (!tagMap.TryGetValue(tag, out lastBuffer)) return null;

            var found = lastBuffer.Peek(index);
            return found == null ? null : found.keyParts;
        }

        /// <summary>
        /// Replaces the first occurrence of the tag with <paramref name="value"/>
        /// </summary>
        /// <param name="tag">name of tag</param>
        /// <param name="value">new value of tag</param>
        /// <returns>true by success, else false</returns>
        public bool Replace(string tag, object value)
        {
            DocumentTemplate found;
            object processed;

            // Gets the first occurrence through TagHelper.TakeFirst; false when the name has none.
            if ((found = TagHelper.TakeFirst(tagMap, tag, true)) == null)
                return false;

            // The companion receives the processed value, not the raw one, before this occurrence
            // renders it.
            processed = Process(value, tag, found.Context.Arguments);
            companion.Replace(tag, processed);
            found.Render(processed);

            // An occurrence bound to an XPath causes every remaining occurrence of the name with
            // the same XPath to be discarded.
            if (found.handlerInfo.XPath != null)
                RemoveSameXPath(tag, found.handlerInfo.XPath);
            return true;
        }

        /// <summary>
        /// Replaces the occurrence of the tag at <paramref name="index"/> with <paramref name="value"/>
        /// </summary>
        /// <param name="tag">name of tag</param>
        /// <param name="index">position of the occurrence (starting at 0)</param>
        /// <param name="value">new value of tag</param>
        /// <returns>position of the next related occurrence, else -1</returns>
        public int Replace(string tag, int index, object value)
        {
            SlidingBuffer<DocumentTemplate> buffer;
            DocumentTemplate found;
            string tail;
            int count, i;
            DocumentTemplate next;

            // Returns -1 when no occurrence exists at that index.
            if ((found = TagHelper.TakeAt(tagMap, tag, index, true)) == null) return -1;

            object processed = Process(value, tag, found.Context.Arguments);
            companion.Replace(tag, index, processed);
            found.Render(processed);

            if (found.handlerInfo.XPath != null)
                RemoveSameXPath(tag, found.handlerInfo.XPath);

            // The result is the next occurrence that shares the rendered occurrence's tail label.
            // It is -1 when there was no tail or the name is no longer in tagMap, for example
            // after RemoveSameXPath emptied it.
            if (!found.HasTail()) return -1;
            if (!tagMap.TryGetValue(tag, out buffer)) return -1;

            tail = found.GetTail();
            count = buffer.Available();

            // The search starts at index itself and returns the first buffer position from there
            // whose tail equals the one just rendered.
            for (i = index; i < count; i++)
            {
                next = buffer.Peek(i);
                if (next.HasTail() && next.GetTail() == tail) return i;
            }

            return -1;
        }

        /// <summary>
        /// Changes how many copies the named tags get. Count 0 removes their region, count 1 only
        /// links occurrences by tail labels, and larger counts add count - 1 copies. Null tags or a
        /// negative count return false.
        /// </summary>
        public bool Resize(IEnumerable<string> tags, int count)
        {
            if (tags == null || count < 0) return false;
            cancellation.ThrowIfCancellationRequested();
            // Fills selectedTags with the occurrences to resize. A false result returns before the
            // companion is told.
            if (!TagHelper.TakeTags(tags, tagMap, count == 0, selectedTags)) return false;
            companion.Resize(tags, count);

            // found is the reused selectedTags list; later steps add to it and remove from it.
            var found = selectedTags;
            var parts = new HashSet<PackagePart>();
            foreach (var tag in found) parts.Add(tag.part);

            // Any occurrence carrying this option forces the whole request into ExpandBlocks.
            var hasOption = found.Any(t => t.HasOption(GetString(15200)));
            var keepBlock = hasOption;
            // Adds the related later occurrences of the same names. changed reports whether they
            // sit in another table, level, paragraph, owner or container than the first.
            var changed = CollectRelated(tags, found, parts);
            // containers stays null when keepBlock is already set; it is only read on paths where
            // keepBlock is false.
            var containers = !keepBlock ? PackageHelper.ToDistinctSet(found, t => t.handlerInfo.Container) : null;
            if (count > 1) TagHelper.CheckPositions(positionLimit, found);
            // Structured means every occurrence is top-level, inside a table, or owned by a chart,
            // which are the shapes the list, table and chart expanders handle.
            var structured = !keepBlock && found.TrueForAll(t => t.handlerInfo.IsTopLevel || t.handlerInfo.Table != null || t.handlerInfo.Owner != null);

            // Tags without tails that are spread over several containers fall back to block
            // expansion. The exception is when related occurrences changed and a single name alone
            // already covers all the containers. Example: A and B span containers X and Y; if A's
            // own occurrences sit in both X and Y, A's set equals the full set and structured
            // expansion continues.
            if (!keepBlock && structured && containers.Count > 1 && found.TrueForAll(t => !t.HasTail()))
            {
                keepBlock = true;
                if (changed)
                {
                    foreach (var name in tags)
                    {
                        var own = PackageHelper.ToDistinctSet(found.FindAll(t => t.Context.Extra == name), t => t.handlerInfo.Container);
                        if (own.IsProperSupersetOf(containers) || own.SetEquals(containers))
                        {
                            keepBlock = false;
                            break;
                        }
                    }
                }
            }

            // Anything not structured, or bound to one block, is handled by copying or removing
            // body blocks.
            if (keepBlock || !structured) return ExpandBlocks(count, changed, found, keepBlock, hasOption);

            // A fresh label for this resize, used as the tail and as the prefix of copied names.
            var label = GetString(14374) + labelCounter++;
            // Groups by shape. siblings are the previous siblings of top-level tags; tables are
            // the tables of tags not owned by a chart; charts are the owners of chart tags whose
            // table is not already in tables.
            var siblings = PackageHelper.ToDistinctSet(found, t => t.handlerInfo.IsTopLevel ? t.handlerInfo.PreviousSibling : null);
            var tables = PackageHelper.ToDistinctSet(found, t => t.handlerInfo.Owner != null ? null : t.handlerInfo.Table);
            var charts = PackageHelper.ToDistinctSet(found, t => ResolveChart(t, tables));
            // Tails are needed when the tags span more than one chart, list or table, or when
            // related occurrences changed.
            var spans = charts.Count + siblings.Count + tables.Count > 1 || changed;

            // Each occurrence gets the new label as its tail, linked to its own name's buffer, so
            // the copies can later be matched to it.
            if (spans && count > 0)
            {
                foreach (var tag in found) tag.SetTail(label, tagMap[tag.Context.Extra]);
            }
            // Count 1 keeps the single copy; only the tails above change.
            if (count == 1) return true;

            // For count 0, a single details element or a common ancestor that holds all lists,
            // tables and charts is removed as a whole.
            if (count == 0 && found.TrueForAll(t => t.handlerInfo.Details != null))
            {
                // One shared details element is removed whole. Otherwise a common XmlName63
                // ancestor is removed, but only when every sibling, table and chart root lies
                // inside it.
                var details = PackageHelper.ToDistinctSet(found, t => t.handlerInfo.Details);
                if (details.Count == 1)
                {
                    RemoveElements(details);
                    return true;
                }
                var common = FindCommonAncestor(found);
                if (common != null)
                {
                    var ancestors = common.Ancestors().ToList();
                    if ((siblings.Count == 0 || siblings.All(ancestors.Contains))
                        && (tables.Count == 0 || tables.All(ancestors.Contains))
                        && (charts.Count == 0 || charts.All(s => ancestors.Contains(s.RootElement))))
                    {
                        RemoveElements(new[] { common });
                        return true;
                    }
                }
            }

            // Distinct names of the selected tags, passed as the filter to every rescan of copied
            // content.
            var names = new HashSet<string>();
            foreach (var tag in found) names.Add(tag.Context.Extra);

            // A single chart receives all requested names. Several charts each receive only the
            // names of the occurrences they own.
            if (charts.Count > 0)
            {
                var owned = found.FindAll(t => t.handlerInfo.Owner != null);
                if (charts.Count == 1)
                {
                    ExpandChart(tags, names, count, owned[0].handlerInfo.Owner, owned[0].part, label);
                }
                else
                {
                    foreach (var chart in charts)
                    {
                        var chartTags = owned.FindAll(t => t.handlerInfo.Owner == chart);
                        ExpandChart(chartTags.Select(t => t.Context.Extra), names, count, chart, chartTags[0].part, label);
                    }
                }
                // Tags handled by the charts are taken out so the later branches only see the
                // rest.
                if (owned.Count == found.Count) return true;
                foreach (var tag in owned) found.Remove(tag);
            }

            // All remaining tags are top-level and in the selected parts: each previous-sibling
            // group is expanded as its own list.
            if (siblings.Count > 0 && found.TrueForAll(t => t.handlerInfo.IsTopLevel && parts.Contains(t.part)))
            {
                foreach (var sibling in siblings)
                    ExpandList(names, count, found.FindAll(t => t.handlerInfo.PreviousSibling == sibling), label, spans);
                return true;
            }
            // Otherwise the top-level tags outside tables are expanded as lists first and then
            // removed from found, so only table tags remain for the branches below.
            if (siblings.Count > 0)
            {
                var listed = found.FindAll(t => t.handlerInfo.IsTopLevel && t.handlerInfo.Table == null);
                if (listed.Count > 0)
                {
                    foreach (var sibling in siblings)
                        ExpandList(names, count, listed.FindAll(t => t.handlerInfo.PreviousSibling == sibling), label, spans);
                    if (listed.Count == found.Count) return true;
                    foreach (var tag in listed) found.Remove(tag);
                }
            }

            // table is the first tagged table. sameTable holds when every table tag lies in it.
            var withTable = found.FindAll(t => t.handlerInfo.Table != null);
            var table = withTable.Count > 0 ? withTable[0].handlerInfo.Table : null;
            var sameTable = table != null && withTable.TrueForAll(t => t.handlerInfo.Table == table);
            // All remaining tags are in one table: its rows from the first to the last tagged row
            // are repeated once.
            if (withTable.Count == found.Count && sameTable)
            {
                ExpandTable(names, count, withTable, false, label, spans);
                return true;
            }
            // Table tags in the selected parts that are not top-level. A single table is expanded
            // directly; topLevel is requested when the tags' tables differ.
            if (withTable.TrueForAll(t => !t.handlerInfo.IsTopLevel && parts.Contains(t.part)))
            {
                if (tables.Count == 1)
                {
                    ExpandTable(names, count, withTable, !sameTable, label, spans);
                }
                else
                {
                    // For nested tables, each table that contains exactly one table from the
                    // set is repeated over its children from the first to the last tagged one.
                    var tops = PackageHelper.ToDistinctSet(withTable.FindAll(t => t.handlerInfo.Ancestors.Count(tables.Contains) == 1), t => t.handlerInfo.Table);
                    // Reused scratch lists, cleared for each outer table.
                    var range = rangeElements;
                    var rangeGroup = rangeTags;
                    foreach (var top in tops)
                    {
                        // depth is the number of ancestors top has, so in a tag's Ancestors list
                        // top is expected at index depth and top's child that holds the tag at
                        // depth + 1. Example: a table with 3 ancestors must sit at index 3, and
                        // the child taken is at index 4.
                        var depth = top.Ancestors().Count();
                        range.Clear();
                        rangeGroup.Clear();
                        // topLevel is forced when some tables in the set are not outer tables, or
                        // when any grouped tag is top-level.
                        var topLevel = tops.Count < tables.Count;
                        foreach (var tag in withTable)
                        {
                            var ancestors = tag.handlerInfo.Ancestors;
                            if (ancestors.Count > depth + 1 && ancestors[depth] == top)
                            {
                                range.Add(ancestors[depth + 1]);
                                topLevel = topLevel || tag.handlerInfo.IsTopLevel;
                                rangeGroup.Add(tag);
                            }
                        }
                        // After sorting, the first and last children bound the sibling range that
                        // Duplicate copies.
                        range.Sort(DocumentOrder);
                        Duplicate(names, count, range[0], range[range.Count - 1], label, spans, topLevel, rangeGroup);
                    }
                }
                if (withTable.Count == found.Count) return true;
                foreach (var tag in withTable) found.Remove(tag);
            }

            // Remaining tags are grouped by the first table element in their Ancestors list. Each
            // group repeats the rows of its shared table from the row holding its first tag to the
            // row holding its last.
            var tagGroups = (from tag in found
                             let top = tag.handlerInfo.Ancestors.Find(e => e.Name == WordXmlNames.Table)
                             group tag by top into g
                             select g.ToList()).ToList();
            foreach (var tagGroup in tagGroups)
            {
                var container = FindCommonTable(tagGroup);
                tagGroup.Sort((left, right) => DocumentOrder.Compare(left.handlerInfo.Row, right.handlerInfo.Row));
                var rows = container.Elements(WordXmlNames.Row).ToList();
                var firstTagRow = tagGroup[0].handlerInfo.Row;
                var lastTagRow = tagGroup[tagGroup.Count - 1].handlerInfo.Row;
                // A tag's row may be nested below a row of container, so the matching row is
                // either that row itself or the one that contains it.
                var firstRow = rows.Find(e => e == firstTagRow || e.Descendants().Contains(firstTagRow));
                var lastRow = rows.Find(e => e == lastTagRow || e.Descendants().Contains(lastTagRow));
                Duplicate(names, count, firstRow, lastRow, label, spans, tagGroup.Any(t => t.handlerInfo.IsTopLevel), tagGroup);
            }
            return true;
        }

        public bool Resize(IEnumerable<ELVIVEX.Templater.TagPosition> positions, int count)
        {
            if (positions == null || count < 0) return false;
            cancellation.ThrowIfCancellationRequested();
            // Count 1 changes nothing here, so it returns before occurrences are taken and before
            // the companion is told.
            if (count == 1) return true;

            // Takes the occurrences at the given positions and groups them by name; no match
            // returns false.
            var byName = TagHelper.TakeByPositions(positions, tagMap, count == 0, selectedTags);
            if (byName.Count == 0) return false;
            companion.Resize(positions, count);

            var found = selectedTags;
            var hasOption = found.Any(t => t.HasOption(GetString(15200)));
            var containers = !hasOption ? PackageHelper.ToDistinctSet(found, t => t.handlerInfo.Container) : null;
            if (count > 1) TagHelper.CheckPositions(positionLimit, found);
            // Unlike the name-based Resize, structured handling here also requires every
            // occurrence to share a single container.
            var structured = !hasOption && containers.Count == 1
                && found.TrueForAll(t => t.handlerInfo.IsTopLevel || t.handlerInfo.Table != null || t.handlerInfo.Owner != null);

            // Only top-level tags outside tables count as list siblings here.
            var siblings = !structured ? EmptyElements : PackageHelper.ToDistinctSet(found, t => t.handlerInfo.IsTopLevel && t.handlerInfo.Table == null ? t.handlerInfo.PreviousSibling : null);
            var tables = !structured ? EmptyElements : PackageHelper.ToDistinctSet(found, t => t.handlerInfo.Owner != null ? null : t.handlerInfo.Table);
            var charts = structured ? PackageHelper.ToDistinctSet(found, t => ResolveChart(t, tables)) : EmptyCharts;

            // Structured repetition applies only when all tags share one container and exactly one
            // chart, list or table.
            if (structured && charts.Count + siblings.Count + tables.Count == 1)
            {
                // For count 0, one details element is removed first, then a common ancestor that
                // holds the single list, table or chart, and otherwise every distinct scope of the
                // tags.
                var scopes = PackageHelper.ToDistinctSet(found, t => t.handlerInfo.Scope);
                if (count == 0 && found.TrueForAll(t => t.handlerInfo.Details != null) && scopes.Count == 1)
                {
                    var details = PackageHelper.ToDistinctSet(found, t => t.handlerInfo.Details);
                    if (details.Count == 1)
                    {
                        RemoveElements(details);
                        return true;
                    }
                    var common = FindCommonAncestor(found);
                    if (common != null)
                    {
                        var ancestors = common.Ancestors().ToList();
                        if (siblings.Count == 1 && ancestors.Contains(siblings.First())
                            || tables.Count == 1 && ancestors.Contains(tables.First())
                            || charts.Count == 1 && ancestors.Contains(charts.First().RootElement))
                        {
                            RemoveElements(new[] { common });
                            return true;
                        }
                    }
                    RemoveElements(scopes);
                    return true;
                }

                // A single structure needs no tails, so spans is passed as false.
                var label = GetString(14374) + labelCounter++;
                var names = new HashSet<string>();
                foreach (var tag in found) names.Add(tag.Context.Extra);

                if (charts.Count > 0)
                {
                    var chart = charts.First();
                    ExpandChart(byName.Keys, names, count, chart, chart.ChartPart, label);
                }
                else if (siblings.Count > 0)
                {
                    ExpandList(names, count, found, label, false);
                }
                else
                {
                    ExpandTable(names, count, found, false, label, false);
                }
                return true;
            }
            // Non-structured positions are copied or removed as blocks without tails. hasOption
            // also keeps them together.
            return ExpandBlocks(count, false, found, hasOption, hasOption);
        }

        /// <summary>
        /// Makes count independent templaters. Companion clone i is paired with the builder's
        /// repeated blocks that have Index i. Each clone scans its blocks under the clone's own
        /// state and then initializes its buffers.
        /// </summary>
        public IEnumerable<ELVIVEX.Templater.ITemplater> Clone(int count)
        {
            var clones = companion.Clone(count).Select(c => new DocumentTemplater(this, c)).ToList();
            var blocks = builder.BuildRepeatedBlocks(count).ToList();
            for (var i = 0; i < count; i++)
            {
                var clone = clones[i];
                foreach (var block in blocks.Where(b => b.Index == i))
                    clone.CollectTags(block.Elements, null, block.Part, null);
                clone.Initialize();
            }
            return clones;
        }

        /// <summary>
        /// Delegates to the builder's Render for that name; tagMap is not changed here.
        /// </summary>
        public void RemoveTag(string tag)
        {
            builder.Render(tag);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Looks up a string in the shared table by numeric id.
        /// </summary>
        private static string GetString(int id)
        {
            return StringTable.jbq(id);
        }

        private void Initialize()
        {
            foreach (var buffer in tagMap.Values) buffer.Initialize();
        }

        /// <summary>
        /// Scans the given roots for tag-bearing nodes, joins their text, and registers the tags
        /// found in it. A null prefix means original content: only then are the start and end
        /// markers and the block range detected. A non-null prefix marks copied content, whose
        /// names carry that prefix.
        /// </summary>
        private void CollectTags(IEnumerable<XElement> roots, HashSet<string> filter, PackagePart part, string[] prefix = null)
        {
            var refs = elementRefs;
            // The counter advances once per call, so cancellation is checked on the 1024th call
            // and then the count restarts.
            if (++visitCount == 1024)
            {
                cancellation.ThrowIfCancellationRequested();
                visitCount = 0;
            }
            // refs and text are rebuilt from empty each call. The k-th ref covers the k-th piece
            // of text appended, which ties parsed tag spans back to nodes.
            refs.Clear();
            var text = textBuffer;
            text.Length = 0;

            foreach (var element in roots.Descendants())
            {
                if (element.Name == WordXmlNames.Text)
                {
                    var value = element.Value;
                    text.Append(value);
                    refs.Add(new ElementRef(element, value));
                }
                else if (element.Name == WordXmlNames.Hyperlink)
                {
                    // A hyperlink's relationship id that the builder has renamed is rewritten by
                    // the chained replacements. When the result matches the tag pattern, it is
                    // added with a setter that stores the rendered value back as the renamed id.
                    var attribute = element.Attribute(PackageHelper.RelationshipName);
                    if (attribute != null)
                    {
                        var id = attribute.Value;
                        var renamed = builder.GetRenamedId(id);
                        if (renamed != null)
                        {
                            var name = renamed
                                .Replace(GetString(14236), GetString(14246)).Replace(GetString(14252), GetString(46))
                                .Replace(GetString(14262), GetString(14246)).Replace(GetString(14272), GetString(46))
                                .Replace(GetString(14282), GetString(14292)).Replace(GetString(14298), GetString(60))
                                .Replace(GetString(14308), GetString(14292)).Replace(GetString(14318), GetString(60))
                                .Replace(GetString(14328), GetString(14338)).Replace(GetString(14344), GetString(74))
                                .Replace(GetString(14354), GetString(14338)).Replace(GetString(14364), GetString(74));
                            if (TagHelper.IsTagMatch(name, pattern))
                            {
                                text.Append(name);
                                refs.Add(new ElementRef(new SourceElement(element, element.Name, name, v => builder.SetRenamedId(id, v.ToString()), null), name));
                            }
                        }
                    }
                    // Independently of the relationship id, the hyperlink's XmlName47 attribute
                    // can hold a tag too.
                    AddAttributeTag(refs, text, element, WordXmlNames.XmlName47, element.Name);
                }
                else if (element.Name == WordXmlNames.XmlName7)
                {
                    AddAttributeTag(refs, text, element, WordXmlNames.XmlName8, element.Name);
                }
                else if (element.Name == WordXmlNames.XmlName9)
                {
                    var value = element.Value;
                    text.Append(value);
                    refs.Add(new ElementRef(element, value));
                    // On the first scan, the first XmlName9 value starting with the start prefix
                    // sets startMarker. Its parent's Ancestors() are listed nearest first, so
                    // index Count - 3 is the ancestor two levels below the root.
                    if (prefix == null && startMarker == null && element.Value.StartsWith(GetString(15128), StringComparison.Ordinal) && element.Parent != null)
                    {
                        var ancestors = element.Parent.Ancestors().ToList();
                        if (ancestors.Count > 2)
                            startMarker = ancestors[ancestors.Count - 3];
                    }
                    else if (prefix == null && startMarker != null && element.Value.StartsWith(GetString(15142), StringComparison.Ordinal) && element.Parent != null)
                    {
                        var container = element.Parent.Parent;
                        if (container != null && container.Name == WordXmlNames.Hyperlink && container.Attribute(WordXmlNames.XmlName48) != null
                            || PackageHelper.FindAncestor(element, startMarker.Name) == startMarker)
                            endMarkers.Add(element);
                    }
                }
                else if (element.Name == WordXmlNames.ChartName)
                {
                    // A chart contributes one tag per remaining writer of each workbook tag. Its
                    // setter is the writer's Dispatch, and the chart expander travels with the
                    // element.
                    var chart = builder.ResolveChart(element);
                    if (chart != null)
                    {
                        foreach (var tagName in chart.workbookStore.Tags)
                        {
                            foreach (DocumentPartWriter writer in chart.workbookStore.GetEntry(tagName).Remaining())
                            {
                                text.Append(writer.Name);
                                var typed = new TypedElement<ChartExpander>(element, element.Name, writer.Name, writer.Dispatch, null, chart);
                                refs.Add(new ElementRef(typed, writer.Name));
                            }
                        }
                    }
                }
                else if (element.Name == WordXmlNames.DocProperties)
                {
                    // Drawing properties register under the image-related name, so the tag is
                    // handled as an image and not by the element's own name.
                    AddAttributeTag(refs, text, element, GetString(10236), PackageHelper.ImageRelatedName);
                }
                else if (element.Name == WordXmlNames.XmlName56)
                {
                    AddAttributeTag(refs, text, element, GetString(15164), element.Name);
                }
                else if (element.Name == WordXmlNames.XmlName54)
                {
                    AddAttributeTag(refs, text, element, GetString(15180), element.Name);
                }
                else if (element.Name == WordXmlNames.XmlName49)
                {
                    AddNoteTag(refs, text, element, builder.FindStartNote(element));
                }
                else if (element.Name == WordXmlNames.XmlName50)
                {
                    AddNoteTag(refs, text, element, builder.FindEndNote(element));
                }
                else if (element.Name == WordXmlNames.XmlName51 || element.Name == WordXmlNames.XmlName52)
                {
                    AddAttributeTag(refs, text, element, WordXmlNames.Val, element.Name);
                }
            }

            // Once per templater, after the first marker scan, the block range is fixed. It starts
            // after startMarker, or after the body-level ancestor of the last end marker when
            // there is one, and it ends at the last end marker itself.
            if (prefix == null && startMarker != null && blockStart == null)
            {
                var first = startMarker;
                var last = startMarker;
                if (endMarkers.Count > 0)
                {
                    var end = endMarkers[endMarkers.Count - 1];
                    var ancestors = end.Ancestors().ToList();
                    if (ancestors.Count > 2)
                        first = ancestors[ancestors.Count - 3];
                    last = end;
                }
                // Starts just after first, or at first when nothing follows. The walk below can
                // then move the start to a later empty paragraph.
                blockStart = first.NextNode as XElement ?? first;
                XElement next;
                // The walk moves forward through consecutive paragraphs. A paragraph carrying
                // section properties, or a run starting with an XmlName26 of the given kind or
                // with a break of the given type, becomes blockStart. The first run with text ends
                // the walk and leaves blockStart unchanged.
                for (var current = blockStart; current != null && current.Name == WordXmlNames.Paragraph; current = next)
                {
                    next = current.NextNode as XElement;
                    var properties = current.FirstNode as XElement;
                    if (properties != null && properties.Name == WordXmlNames.ParagraphProperties && properties.Element(WordXmlNames.SectionProperties) != null)
                    {
                        blockStart = current;
                        break;
                    }
                    foreach (var run in current.Elements(WordXmlNames.Run))
                    {
                        var child = run.FirstNode as XElement;
                        if (child != null)
                        {
                            if (child.Name == WordXmlNames.XmlName26)
                            {
                                var kind = child.Attribute(WordXmlNames.XmlName27);
                                if (kind != null && kind.Value == GetString(15190))
                                {
                                    blockStart = current;
                                    next = null;
                                    break;
                                }
                            }
                            else if (child.Name == WordXmlNames.Break)
                            {
                                var kind = child.Attribute(WordXmlNames.BreakType);
                                if (kind != null && kind.Value == GetString(15200))
                                {
                                    blockStart = current;
                                    next = null;
                                    break;
                                }
                            }
                        }
                        // Checked only when the run's first child did not end the walk, since
                        // those cases break out before this line.
                        if (run.Element(WordXmlNames.Text) != null)
                        {
                            next = null;
                            break;
                        }
                    }
                }
                blockEnd = last;
            }
            // Registration runs for every scan, whether or not markers were found.
            RegisterTags(part, filter, prefix, refs, text.ToString(), null);
        }

        /// <summary>
        /// Adds a footnote or endnote whose built text matches the pattern. The setter replaces
        /// that built text across the note's runs with the rendered value, or with an empty string
        /// for null.
        /// </summary>
        private void AddNoteTag(List<ElementRef> refs, StringBuilder text, XElement element, TemplateBuilder.NoteRef note)
        {
            if (note == null) return;
            var value = note.BuildText;
            if (!TagHelper.IsTagMatch(value, pattern)) return;
            text.Append(value);
            Action<object> setter = v => PackageHelper.ReplaceInRuns(note.Texts, note.BuildText, v != null ? v.ToString() : string.Empty, true, textBuffer);
            var typed = new TypedElement<TemplateBuilder.NoteRef>(element, element.Name, value, setter, null, note);
            refs.Add(new ElementRef(typed, value));
        }

        /// <summary>
        /// Adds a tag held in an attribute. The node is skipped when the attribute is absent or its
        /// value does not match the pattern, and rendering writes straight into the attribute.
        /// </summary>
        private void AddAttributeTag(List<ElementRef> refs, StringBuilder text, XElement element, XName attributeName, XName name)
        {
            var attribute = element.Attribute(attributeName);
            if (attribute == null) return;
            var value = attribute.Value;
            if (!TagHelper.IsTagMatch(value, pattern)) return;
            text.Append(value);
            refs.Add(new ElementRef(new SourceElement(element, name, value, attribute.SetValue, null), value));
        }

        /// <summary>
        /// Predicate given to InsertSorted: whether an occurrence's scope includes the last node of
        /// the current scan.
        /// </summary>
        private bool IsInLastElement(DocumentTemplate tag)
        {
            return tag.IsInScope(lastElement);
        }

        /// <summary>
        /// lastElement must be set before parsing, because Register reads it through
        /// IsInLastElement. The registrar is given the scan context first, since ParseTags only
        /// passes the tag and buffer to its callback.
        /// </summary>
        private void RegisterTags(PackagePart part, HashSet<string> filter, string[] prefix, List<ElementRef> refs, string text, List<DocumentTemplate> added)
        {
            lastElement = refs.Count == 0 ? null : refs[refs.Count - 1].Element;
            registrar.Prepare(part, filter, prefix, refs, added);
            // A null prefix is passed on as the flag for original content.
            TagHelper.ParseTags<DocumentTemplate>(pattern, tagMap, text, builder.Namespaces, builder.ContentMap, prefix == null, registrar.Register);
        }

        /// <summary>
        /// Folds the value through every processor. With no processors, the value is returned
        /// unchanged.
        /// </summary>
        private object Process(object value, string tag, string[] arguments)
        {
            for (var i = 0; i < processors.Length; i++)
                value = processors[i](value, tag, arguments);

            return value;
        }

        /// <summary>
        /// Discards every remaining occurrence of the tag with the same xpath, and removes the name
        /// once none remain.
        /// </summary>
        private void RemoveSameXPath(string tag, string xpath)
        {
            SlidingBuffer<DocumentTemplate> buffer;
            int i;

            if (!tagMap.TryGetValue(tag, out buffer)) return;

            // After a discard, the same index is checked again rather than advanced.
            i = 0;
            while (i < buffer.Available())
            {
                if (buffer.Peek(i).handlerInfo.XPath == xpath)
                    buffer.DiscardRange(i);
                else
                    i++;
            }

            if (buffer.Available() == 0)
                tagMap.Remove(tag);
        }

        /// <summary>
        /// Adds further occurrences of the named tags that belong with the selected ones. Returns
        /// true only when those occurrences differ in table, level, paragraph, owner or container
        /// from the first one, which forces label tails to be set.
        /// </summary>
        private bool CollectRelated(IEnumerable<string> names, List<DocumentTemplate> found, HashSet<PackagePart> parts)
        {
            // This option disables collecting related occurrences entirely.
            if (found.Any(t => t.HasOption(GetString(14390)))) return false;

            // defaults counts occurrences that use defaults and have no tail. All such, or none
            // such, choose one of the two collection modes; a mix adds nothing.
            var defaults = found.Count(t => t.handlerInfo.UsesDefaults && !t.HasTail());
            if (defaults == found.Count)
            {
                var changed = false;
                foreach (var name in names)
                {
                    SlidingBuffer<DocumentTemplate> buffer;
                    if (!tagMap.TryGetValue(name, out buffer)) continue;
                    var first = buffer.Current().handlerInfo;
                    var firstIsCollection = first.ValueType == LayoutNode.ValueKind.Collection;
                    // Starting at 1, the buffer's later occurrences are taken in order until one
                    // has a tail, does not use defaults, or sits outside the selected parts while
                    // matching the first on being a collection.
                    for (int count = buffer.Available(), i = 1; i < count; i++)
                    {
                        var tag = buffer.Peek(i);
                        var layout = tag.handlerInfo;
                        var isCollection = layout.ValueType == LayoutNode.ValueKind.Collection;
                        if (!layout.UsesDefaults || tag.HasTail() || !parts.Contains(tag.part) && firstIsCollection == isCollection)
                            break;
                        // Once set, changed stays true; any difference in layout from the name's
                        // first occurrence sets it.
                        changed = changed || layout.Table != first.Table || layout.IsTopLevel != first.IsTopLevel
                            || layout.Paragraph != first.Paragraph || layout.Owner != first.Owner || layout.Container != first.Container;
                        found.Add(tag);
                    }
                }
                return changed;
            }

            // Occurrences with tails pull in later ones in the selected parts that share one of
            // those tails. Tail-less later ones are pulled in when their last key part equals the
            // first's.
            if (defaults == 0)
            {
                var tails = new HashSet<string>();
                foreach (var tag in found)
                {
                    var tail = tag.GetTail();
                    if (tail != null) tails.Add(tail);
                }
                var noTails = tails.Count == 0;
                foreach (var name in names)
                {
                    SlidingBuffer<DocumentTemplate> buffer;
                    if (!tagMap.TryGetValue(name, out buffer)) continue;
                    var count = buffer.Available();
                    var first = buffer.Current();
                    var firstLast = first.keyParts.Length > 0 ? first.keyParts[first.keyParts.Length - 1] : null;
                    for (var i = 1; i < count; i++)
                    {
                        var tag = buffer.Peek(i);
                        var last = tag.keyParts.Length > 0 ? tag.keyParts[tag.keyParts.Length - 1] : null;
                        if (parts.Contains(tag.part))
                        {
                            if (tag.HasTail() && tails.Contains(tag.GetTail()) || !tag.HasTail() && firstLast == last)
                            {
                                found.Add(tag);
                                continue;
                            }
                        }
                        // Without any tails among the selected occurrences, the first mismatch
                        // ends the scan for that name; with tails, the whole buffer is checked.
                        if (noTails) break;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Handles tags that cannot be repeated as a list, table, chart or row group: count 0
        /// removes the enclosing block range, and other counts copy whole body blocks and collect
        /// tags in each copy.
        /// </summary>
        private bool ExpandBlocks(int count, bool changed, List<DocumentTemplate> found, bool keepTogether, bool hasOption)
        {
            // Tails are set only when related occurrences changed placement; a new label is drawn
            // for them.
            if (changed && count > 0)
            {
                var label = GetString(14374) + labelCounter++;
                foreach (var tag in found) tag.SetTail(label, tagMap[tag.Context.Extra]);
            }
            // Count 1 stops here after tails, touching no blocks.
            if (count == 1) return true;

            var body = builder.BodyElement;
            // A snapshot of the body children; copying starts from blockStart when a block range
            // exists, while removal sees the whole body.
            var elements = body.Elements().ToList();
            if (blockStart != null && count > 0)
            {
                var index = elements.IndexOf(blockStart);
                if (index != -1) elements.RemoveRange(0, index);
            }

            // Each occurrence is mapped to the body-level element holding it. Main-part tags use
            // their own Ancestors; tags in other parts use the ancestors of the part's node in the
            // main part. The elements are then ordered by body position.
            var ordered = (from tag in found
                           let isMain = tag.part == builder.MainPart.Part
                           let source = isMain ? tag.handlerInfo.Source : builder.FindPartNode(tag.part)
                           where source != null && source.Document != null
                           let bodyElement = isMain
                               ? tag.handlerInfo.Ancestors.FirstOrDefault(elements.Contains)
                               : source.Ancestors().FirstOrDefault(elements.Contains)
                           where bodyElement != null
                           let position = elements.IndexOf(bodyElement)
                           orderby position
                           select bodyElement).ToList();
            // Occurrences with no body-level element give nothing to work on, so false is
            // returned.
            if (ordered.Count == 0) return false;
            var lastOrdered = ordered[ordered.Count - 1];

            // For count 0, when every occurrence sits in one body element and each has a section
            // element ancestor, only those section elements are removed.
            if (count == 0 && !keepTogether && ordered.TrueForAll(e => e == lastOrdered)
                && found.TrueForAll(t => t.handlerInfo.Ancestors.Exists(IsSectionElement)))
            {
                RemoveElements(PackageHelper.ToDistinctSet(found, t => t.handlerInfo.Ancestors.Find(IsSectionElement)));
                return true;
            }

            // Tags that all have details are removed through their common XmlName63 ancestor when
            // one exists.
            if (count == 0 && !keepTogether && found.TrueForAll(t => t.handlerInfo.Details != null))
            {
                var common = FindCommonAncestor(found);
                if (common != null)
                {
                    RemoveElements(new[] { common });
                    return true;
                }
            }

            if (count == 0)
            {
                // blockStart bounds the search for the first block only when it comes before the
                // first tagged element.
                var start = blockStart != null && blockStart.IsBefore(ordered[0]) ? blockStart : null;
                var first = TemplateBuilder.FindEnclosingBlock(ordered[0], false, start);
                var last = TemplateBuilder.FindEnclosingBlock(lastOrdered, true, null);
                var lastBodyElement = elements[elements.Count - 1];
                List<XElement> range;
                // The removal range depends on which enclosing blocks were found. With both, it
                // runs between them; with only the last, from the first body element; with only
                // the first, up to the block boundary. With neither, false is returned.
                if (first != null && last != null)
                {
                    range = PackageHelper.CollectSiblings(first, last);
                }
                else if (last != null)
                {
                    range = PackageHelper.CollectSiblings(elements[0], last);
                }
                else if (first != null)
                {
                    var end = TemplateBuilder.FindBlockBoundary(lastOrdered, true, null);
                    // A boundary that is the final section properties is not removed. The range
                    // then stops one element earlier and may extend back one paragraph holding at
                    // most one run that is empty or only a break, or no run at all.
                    if (end.Name == WordXmlNames.SectionProperties && end != first && end == lastBodyElement)
                    {
                        end = elements[elements.Count - 2];
                        var previous = first.PreviousNode as XElement;
                        if (previous != null && previous.Elements(WordXmlNames.Run).Count() < 2)
                        {
                            var run = previous.Element(WordXmlNames.Run);
                            if (run != null)
                            {
                                var children = run.Elements().ToList();
                                if (children.Count == 0 || children.Count == 1 && children[0].Name == WordXmlNames.Break)
                                    first = previous;
                            }
                            else
                            {
                                first = previous;
                            }
                        }
                    }
                    range = PackageHelper.CollectSiblings(first, end);
                }
                else
                {
                    return false;
                }

                var rangeStart = range[0];
                // A removed range that starts at or before startMarker and ends at or after it
                // takes the markers with it, so the block state is cleared.
                if (startMarker != null && start == null)
                {
                    if (rangeStart == startMarker || rangeStart.IsBefore(startMarker))
                    {
                        var rangeEnd = range[range.Count - 1];
                        if (rangeEnd == startMarker || rangeEnd.IsAfter(startMarker))
                        {
                            blockEnd = null;
                            startMarker = blockStart = null;
                            endMarkers.Clear();
                        }
                    }
                }
                // Indices come from the snapshot before removal, giving FixSectionBreak the
                // removed span.
                var startIndex = elements.IndexOf(rangeStart);
                var endIndex = startIndex + range.Count;
                RemoveElements(range);
                FixSectionBreak(elements, lastBodyElement, startIndex, endIndex);
            }
            else
            {
                var hasMarkedTag = found.Any(t => t.HasOption(GetString(15218)));
                // Builds count - 1 copies of the blocks from the first to the last tagged element.
                // Each copy is rescanned under this resize's own prefix with its copy index.
                var blocks = builder.BuildBlocks(count - 1, hasOption, ordered[0], lastOrdered, hasMarkedTag, blockStart);
                var prefix = GetString(14374) + labelCounter++ + GetString(3750);
                var names = new HashSet<string>();
                foreach (var tag in found) names.Add(tag.Context.Extra);
                // When every name in tagMap is being resized, no filter is needed.
                if (names.Count == tagMap.Count) names = null;
                foreach (var block in blocks)
                    CollectTags(block.Elements, names, block.Part, PackageHelper.ToIndexedNames(prefix, block.Index, changed));
            }
            return true;
        }

        /// <summary>
        /// Matches either XmlName53 or XmlName28.
        /// </summary>
        private static bool IsSectionElement(XElement element)
        {
            return element.Name == WordXmlNames.XmlName53 || element.Name == WordXmlNames.XmlName28;
        }

        /// <summary>
        /// A tag owned by a chart belongs to that chart unless its table is already among the
        /// tables handled separately.
        /// </summary>
        private static ChartExpander ResolveChart(DocumentTemplate tag, HashSet<XElement> tables)
        {
            // Tags not owned by a chart yield null; tags owned by a chart outside any table yield
            // their owner.
            if (tag.handlerInfo.Owner == null) return null;
            if (tag.handlerInfo.Table == null) return tag.handlerInfo.Owner;
            if (tables.Contains(tag.handlerInfo.Table)) return null;
            return tag.handlerInfo.Owner;
        }

        /// <summary>
        /// Scans from the end of the first tag's Ancestors list and returns the first XmlName63
        /// element that every other tag also lists, or null.
        /// </summary>
        private static XElement FindCommonAncestor(List<DocumentTemplate> found)
        {
            var ancestors = found[0].handlerInfo.Ancestors;
            for (var i = ancestors.Count - 1; i >= 0; i--)
            {
                var candidate = ancestors[i];
                if (candidate.Name != WordXmlNames.XmlName63) continue;
                var shared = true;
                for (var j = 1; shared && j < found.Count; j++)
                    shared = found[j].handlerInfo.Ancestors.Contains(candidate);
                if (shared) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Runs after a range has been removed from the body. When the body ends in section
        /// properties with an XmlName19 element, and no later paragraph carries its own XmlName19
        /// section, the final section is compared with the nearest preceding paragraph's section.
        /// Their XmlName20 attributes are then brought into line.
        /// </summary>
        private static void FixSectionBreak(List<XElement> elements, XElement lastBodyElement, int start, int end)
        {
            // Nothing follows the removed span, or the body does not end in section properties.
            if (end == elements.Count || lastBodyElement.Name != WordXmlNames.SectionProperties) return;
            var section = lastBodyElement.Element(WordXmlNames.XmlName19);
            if (section == null) return;

            // A later paragraph with its own section settings already separates the span from the
            // final section.
            for (var i = end; i < elements.Count; i++)
            {
                var properties = elements[i].Element(WordXmlNames.ParagraphProperties);
                if (properties == null) continue;
                var sectionProperties = properties.Element(WordXmlNames.SectionProperties);
                if (sectionProperties != null && sectionProperties.Element(WordXmlNames.XmlName19) != null) return;
            }

            XElement previous = null;
            for (var i = start - 1; previous == null && i >= 0; i--)
            {
                var properties = elements[i].Element(WordXmlNames.ParagraphProperties);
                if (properties == null) continue;
                var sectionProperties = properties.Element(WordXmlNames.SectionProperties);
                if (sectionProperties != null) previous = sectionProperties.Element(WordXmlNames.XmlName19);
            }
            if (previous == null) return;

            var previousType = previous.Attribute(WordXmlNames.XmlName20);
            var currentType = section.Attribute(WordXmlNames.XmlName20);
            // Both lack the type attribute, or both hold the same value: nothing to change.
            if (previousType == null && currentType == null
                || previousType != null && currentType != null && previousType.Value == currentType.Value)
                return;

            // Both named attributes must exist on the final section for the swap and type copy to
            // go ahead.
            var first = section.Attribute(XName.Get(GetString(848), GetString(578)));
            var second = section.Attribute(XName.Get(GetString(15212), GetString(578)));
            if (first == null || second == null) return;

            var swap = first.Value;
            first.Value = second.Value;
            second.Value = swap;

            // The final section takes the preceding type. It is removed when the preceding one has
            // none, added when only the preceding one has it, and otherwise set to the same value.
            if (previousType == null && currentType != null)
            {
                currentType.Remove();
                return;
            }
            if (previousType != null && currentType == null)
            {
                section.Add(previousType);
                return;
            }
            currentType.Value = previousType.Value;
        }

        /// <summary>
        /// Asks the chart to add rows for count and registers one occurrence per writer it returns.
        /// Each new occurrence is tagged with the writer's label, linked to its source name's
        /// buffer. Returns false when the chart declines.
        /// </summary>
        private bool ExpandChart(IEnumerable<string> tags, HashSet<string> filter, int count, ChartExpander chart, PackagePart part, string label)
        {
            var writers = new List<DocumentPartWriter>();
            if (!chart.ExpandRows(tags, count, writers, label)) return false;

            var refs = new List<ElementRef>();
            var text = textBuffer;
            // textBuffer is shared, so the chart rows' text replaces whatever the last scan left.
            text.Length = 0;
            foreach (var writer in writers)
            {
                text.Append(writer.Name);
                var typed = new TypedElement<ChartExpander>(chart.RootElement, WordXmlNames.ChartName, writer.Name, writer.Dispatch, null, chart);
                refs.Add(new ElementRef(typed, writer.Name));
            }

            var added = new List<DocumentTemplate>(refs.Count);
            // EmptyArguments as the prefix registers these as copied occurrences. The added list
            // collects them in writer order.
            RegisterTags(part, filter, EmptyArguments, refs, text.ToString(), added);
            // Both counts bound the loop, so only writers that produced an occurrence get a tail.
            for (var i = 0; i < writers.Count && i < added.Count; i++)
            {
                var writer = writers[i];
                added[i].SetTail(writer.Label, tagMap[writer.Source.Extra]);
            }
            return true;
        }

        private static XElement FindCommonTable(List<DocumentTemplate> found)
        {
            // Candidate tables are the table-named ancestors of the first tag, narrowed to those
            // shared by every other tag; the last remaining one is returned.
            var candidates = found[0].handlerInfo.Ancestors.FindAll(e => e.Name == WordXmlNames.Table);
            for (var i = 1; i < found.Count; i++)
            {
                var ancestors = found[i].handlerInfo.Ancestors;
                candidates = candidates.FindAll(ancestors.Contains);
            }
            // Returns null when the tags share no table.
            if (candidates.Count <= 0) return null;
            return candidates[candidates.Count - 1];
        }

        /// <summary>
        /// Sorts the occurrences by row order and repeats the rows from the first tagged row to the
        /// last. topLevel is also set when any occurrence is top-level.
        /// </summary>
        private void ExpandTable(HashSet<string> names, int count, List<DocumentTemplate> found, bool topLevel, string label, bool spans)
        {
            found.Sort((left, right) => DocumentOrder.Compare(left.handlerInfo.Row, right.handlerInfo.Row));
            var first = found[0].handlerInfo.Row;
            var last = found[found.Count - 1].handlerInfo.Row;
            Duplicate(names, count, first, last, label, spans, topLevel || found.Any(t => t.handlerInfo.IsTopLevel), found);
        }

        /// <summary>
        /// Repeats list paragraphs from the first tagged item to the last, plus the deeper items
        /// that follow the last. An empty group does nothing.
        /// </summary>
        private void ExpandList(HashSet<string> names, int count, List<DocumentTemplate> found, string label, bool spans)
        {
            if (found.Count == 0) return;
            found.Sort((left, right) => left.handlerInfo.Index - right.handlerInfo.Index);
            var level = found[0].handlerInfo.ListLevel;
            var first = found[0].handlerInfo.Paragraph;
            var next = found[found.Count - 1].handlerInfo.Paragraph;
            XElement last;
            var numbering = builder.Numbering;
            // The end is pushed past following paragraphs whose resolved level is deeper than the
            // first item's. Example: items at level 0 pull in the level-1 paragraphs after the
            // last item, up to the next paragraph at level 0 or shallower.
            do
            {
                last = next;
                next = next.NextNode as XElement;
            } while (numbering.ResolveLevel(next) > level);

            // Only when the last item carries no numbering id are the items between first and last
            // given the numbering id the first item has or takes from its style, so copies keep
            // numbering from that list.
            if (count > 1 && first != last && numbering.GetNumId(last).Length == 0)
            {
                var numId = numbering.ResolveNumId(first);
                var current = first;
                do
                {
                    current = current.NextNode as XElement;
                    if (numbering.GetNumId(current).Length == 0 && numbering.HasKnownNumbering(current))
                    {
                        var properties = current.Element(WordXmlNames.ParagraphProperties);
                        if (properties != null)
                        {
                            var numbered = properties.Element(WordXmlNames.NumberingProperties);
                            if (numbered != null)
                            {
                                if (numbered.Element(WordXmlNames.NumId) == null)
                                {
                                    var reference = new XElement(WordXmlNames.NumId);
                                    reference.SetAttributeValue(WordXmlNames.Val, numId);
                                    numbered.Add(reference);
                                }
                            }
                            else if (numbering.IsStyleLinked(current))
                            {
                                numbered = new XElement(WordXmlNames.NumberingProperties);
                                var reference = new XElement(WordXmlNames.NumId);
                                reference.SetAttributeValue(WordXmlNames.Val, numId);
                                numbered.Add(reference);
                                properties.Add(numbered);
                            }
                        }
                    }
                } while (current != last);
            }
            // Lists are never renumbered by Duplicate, since topLevel is passed as false.
            Duplicate(names, count, first, last, label, spans, false, found);
        }

        /// <summary>
        /// Drops from tagMap every occurrence that touches a removed element or its descendants,
        /// then detaches the elements. Table cells left without a paragraph get an empty one.
        /// </summary>
        private void RemoveElements(IEnumerable<XElement> elements)
        {
            var all = removalBuffer;
            all.Clear();
            all.AddRange(elements);
            // Ancestors are read before removal, reversed to run from the root, and index 2 gives
            // the element two levels below the root. Discarding stops at the first later
            // occurrence of the same document whose container lies after that element.
            var ancestors = all[all.Count - 1].Ancestors().ToList();
            ancestors.Reverse();
            var section = ancestors.Count > 2 ? ancestors[2] : null;
            var document = section != null ? section.Document : null;
            // removed holds the elements and all their descendants, so an occurrence inside any of
            // them matches.
            foreach (var element in elements) all.AddRange(element.Descendants());

            var removed = new HashSet<XElement>(all);
            var touched = new List<string>();
            foreach (var pair in tagMap)
            {
                var buffer = pair.Value;
                var found = false;
                var tag = buffer.Peek(0);
                var index = 0;
                while (tag != null)
                {
                    if (tag.ContainsElement(removed))
                    {
                        if (!found) touched.Add(pair.Key);
                        buffer.DiscardRange(index);
                        tag = buffer.Peek(index);
                        found = true;
                    }
                    else
                    {
                        tag = buffer.Peek(++index);
                        // After a discard, scanning of this name stops at the first later
                        // occurrence in the same document whose container lies after that element.
                        if (found && section != null && tag != null && tag.handlerInfo.Container != null
                            && tag.doc == document && tag.handlerInfo.Container.IsAfter(section))
                            break;
                    }
                }
            }
            // Names that lost every occurrence are dropped from tagMap.
            foreach (var key in touched)
            {
                if (tagMap[key].Available() == 0)
                    tagMap.Remove(key);
            }

            // Each element's parent is read before Remove detaches it, so emptied cells can be
            // found.
            var cells = new HashSet<XElement>();
            foreach (var element in elements)
            {
                var parent = element.Parent;
                element.Remove();
                if (parent.Name == WordXmlNames.Cell) cells.Add(parent);
            }
            foreach (var cell in cells)
            {
                if (cell.Element(WordXmlNames.Paragraph) == null)
                    cell.Add(new XElement(EmptyParagraph));
            }
        }

        /// <summary>
        /// Removes the sibling range for count 0. Otherwise it inserts count - 1 copies of the
        /// range, each after the previous one, and registers each copy's tags under label-indexed
        /// names. Example: count 3 yields the original, then copies 1 and 2 in that order.
        /// </summary>
        private void Duplicate(HashSet<string> names, int count, XElement first, XElement last, string label, bool spans, bool topLevel, List<DocumentTemplate> found)
        {
            var range = PackageHelper.CollectSiblings(first, last);
            if (count == 0)
            {
                RemoveElements(range);
                return;
            }

            var part = found[0].part;
            // XPath bindings of the tags are resolved to store paths. The repeat map then gives
            // each copy index its renumbered paths.
            var paths = (from tag in found
                         let path = builder.ResolvePath(tag.handlerInfo.StoreItemId, tag.handlerInfo.XPath)
                         where path != null
                         select path).ToList();
            var repeats = TemplateBuilder.BuildRepeatMap(paths, count - 1);
            var current = range[range.Count - 1];
            var merge = range.Any(TemplateBuilder.HasMergeMarkers);
            // AddAfterSelf copies elements that already have a parent, so each pass inserts a
            // fresh copy of the original range.
            for (var i = 1; i < count; i++)
            {
                current.AddAfterSelf(range);
                // The copy is read back as the range.Count elements right after current.
                var copy = current.ElementsAfterSelf().Take(range.Count).ToList();
                if (topLevel) builder.Numbering.RenumberElements(copy, false);
                if (merge) builder.RefreshIds(copy);
                if (repeats != null && repeats.Count > 0) builder.RenumberPaths(copy, repeats, i);
                // Each copy is scanned under the label with copy index i, so its names differ from
                // the original and from the other copies.
                CollectTags(copy, names, part, PackageHelper.ToIndexedNames(label, i, spans));
                current = copy[copy.Count - 1];
            }
        }
        #endregion

        #region Nested Types

        /// <summary>
        /// Bridges TagHelper.ParseTags to this templater: Prepare stores the scan context, and
        /// Register turns each parsed tag into a DocumentTemplate and decides whether it is kept.
        /// Prepare must run before each parse.
        /// </summary>
        private sealed class TagRegistrar
        {
            private readonly DocumentTemplater owner;
            private PackagePart part;
            private HashSet<string> filter;
            private string[] prefix;
            private List<ElementRef> refs;
            private List<DocumentTemplate> added;

            public TagRegistrar(DocumentTemplater owner)
            {
                this.owner = owner;
            }

            public void Prepare(PackagePart part, HashSet<string> filter, string[] prefix, List<ElementRef> refs, List<DocumentTemplate> added)
            {
                this.part = part;
                this.filter = filter;
                this.prefix = prefix;
                this.refs = refs;
                this.added = added;
            }

            /// <summary>
            /// Returns false to reject a parsed tag. An accepted one goes into the name's buffer,
            /// is linked by tail, and is reported to added when a list was given.
            /// </summary>
            public bool Register(TemplateTag tag, SlidingBuffer<DocumentTemplate> buffer)
            {
                var template = DocumentTemplate.Create(tag, refs, part, prefix, owner.builder, owner.textBuffer);
                // Copies reject this option. In original content with a block range, a tag is kept
                // only outside startMarker. It must also be in scope of blockEnd, have a
                // non-default value type, or come before startMarker.
                var accepted = (prefix == null || !template.HasOption(GetString(15242)))
                    && (prefix != null || owner.blockEnd == null
                        || added == null && !template.handlerInfo.Ancestors.Contains(owner.startMarker)
                            && (template.IsInScope(owner.blockEnd)
                                || template.handlerInfo.ValueType != default(LayoutNode.ValueKind)
                                || owner.startMarker.IsAfter(template.handlerInfo.Source)));
                if (!accepted) return false;

                // Placement in the buffer uses IsInLastElement. A tag with a tail is also recorded
                // under that tail.
                buffer.InsertSorted(template, owner.IsInLastElement);
                if (template.HasTail())
                    buffer.AddToTag(template.GetTail(), template);

                SlidingBuffer<DocumentTemplate> existing;
                // A copied occurrence of a name outside the filter that already has occurrences
                // joins the first one's tail. If the first has none yet, it gets its last name, or
                // a new numbered label.
                if (filter != null && !filter.Contains(tag.Extra) && owner.tagMap.TryGetValue(tag.Extra, out existing) && existing.Available() > 0)
                {
                    var first = existing.Current();
                    if (!first.HasTail())
                    {
                        var names = first.handlerInfo.Names;
                        var tail = names.Length != 0
                            ? names[names.Length - 1]
                            : GetString(15268) + owner.labelCounter++;
                        first.SetTail(tail, existing);
                    }
                    template.SetTail(first.GetTail(), existing);
                }
                // Only ExpandChart passes a list, to set writer labels on the new occurrences.
                if (added != null) added.Add(template);
                return true;
            }
        }

        /// <summary>
        /// Orders nodes by document position: 1 when x follows y, 0 for the same element, otherwise
        /// -1.
        /// </summary>
        private sealed class DocumentOrderComparer : IComparer<XElement>
        {
            public int Compare(XElement x, XElement y)
            {
                if (x.IsAfter(y)) return 1;
                if (x.Equals(y)) return 0;
                return -1;
            }
        }

        #endregion
    }
}
