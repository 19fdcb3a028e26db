/*
 * Fills a package-based template. Each page part, and any part linked to it, is scanned for text
 * runs, hyperlink targets, chart fields and reference attributes. The joined text is parsed into
 * per-tag queues of PackagePartRenderer held in tagMap. Replace takes a renderer from a tag's
 * queue, runs the value through the processors in order, records it in templateState and renders
 * it into the package. Resize chooses among chart rows, containers, groups, table rows or whole
 * pages, then copies or clears them and re-scans each copy through Fill, so new renderers join the
 * queues with indexed metadata. Clone copies all pages once per new state into engines that share
 * packageTemplate but own their tag state.
 */
namespace Templating {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Packaging;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;
    using ELVIVEX.Templater;

    using SB = System.Text.StringBuilder;
    using XAttribute = System.Xml.Linq.XAttribute;

    /// <summary>
    /// Implements ITemplater; one instance holds the tag queues for one set of pages, and each
    /// engine made by Clone gets its own queues.
    /// </summary>
    internal sealed class TemplateEngine : ITemplater
    {
        /// <summary>
        /// Holds the package, its page list and part indexes; the private constructor hands the
        /// same instance to every clone, so page copies and link rewrites act on one package.
        /// </summary>
        readonly PackageTemplate    packageTemplate;
        /// <summary>
        /// Value processors applied in array order by Process; each receives the previous one's
        /// result.
        /// </summary>
        readonly Func<object, string, string[], object>[]  processors;
        /// <summary>
        /// Decides which hyperlink targets and reference attributes become tag sources, and drives
        /// ParseTags.
        /// </summary>
        readonly Regex                  tagPattern;
        /// <summary>
        /// Polled once per 1024 scans in Fill and at the start of each Resize.
        /// </summary>
        readonly CancellationToken      cancellation;
        /// <summary>
        /// Passed to TagHelper.CheckPositions whenever a Resize asks for more than one copy.
        /// </summary>
        readonly int                    limit;
        /// <summary>
        /// Receives every Replace, Resize and Clone, so the template state follows the same
        /// operations as the package.
        /// </summary>
        readonly ITemplate              templateState;
        /// <summary>
        /// Shared StringBuilder holding the joined source text during a scan; it is cleared at the
        /// start of each scan and is also handed to PackagePartRenderer.Create.
        /// </summary>
        readonly SB                     buffer;

        /// <summary>
        /// Maps each tag to its queue of renderers in document order; a tag leaves the map once
        /// clearing or page removal empties its queue.
        /// </summary>
        readonly Dictionary<string, SlidingBuffer<PackagePartRenderer>>    tagMap;
        /// <summary>
        /// Page parts in document order; Duplicate looks up the pages to copy or remove here and
        /// inserts each copy after the copied range.
        /// </summary>
        readonly List<PartDocument>     pages;
        /// <summary>
        /// Starts at 1 and is bumped for each generated name, so every Resize and each unnamed
        /// linked field gets a distinct suffix.
        /// </summary>
        int                     counter;

        /// <summary>
        /// Relationship ids already taken in the current scan, so a relationship used by several
        /// hyperlink elements feeds the text once.
        /// </summary>
        readonly HashSet<string>       seenNames;
        /// <summary>
        /// Scratch list of source elements, emptied at the start of each scan.
        /// </summary>
        readonly List<ElementRef> elements;
        /// <summary>
        /// Counts scans; at 1024 the cancellation token is checked and the count restarts from
        /// zero.
        /// </summary>
        int                fillCount;
        /// <summary>
        /// Index and part of the scan in progress, read by IsMember while new renderers are placed.
        /// </summary>
        int                currentPartIndex;
        PackagePart        currentPart;
        /// <summary>
        /// Last source element of the scan in progress; IsMember compares same-part renderers
        /// against it.
        /// </summary>
        XElement            lastElement;

        /// <summary>
        /// Shared empty result for tags without metadata, also passed as non-null metadata by the
        /// chart expansion.
        /// </summary>
        static readonly string[] EmptyMetadata = new string[0];

        /// <summary>
        /// One-entry cache for GetMetadata(tag, index): the tag and the queue last looked up.
        /// </summary>
        string    cachedTag;
        SlidingBuffer<PackagePartRenderer> cachedList;
        /// <summary>
        /// Scratch list filled by TakeTags or TakeByPositions, then widened by ApplyAfter and
        /// trimmed by the Resize branches.
        /// </summary>
        readonly List<PackagePartRenderer>   selection;

        /// <summary>
        /// Empty sets the position-based Resize uses when the selection is not simple, so its count
        /// checks see zero without building sets.
        /// </summary>
        static readonly HashSet<XElement> EmptyElements = new HashSet<XElement>();
        static readonly HashSet<ChartExpander> EmptyExpanders = new HashSet<ChartExpander>();

        /// <summary>
        /// Orders elements by document position when groups are sorted.
        /// </summary>
        static readonly DocumentOrderComparer OrderComparer = new DocumentOrderComparer();

        internal Uri ResolveBaseUri () {
            return packageTemplate.RootPartUri;
        }

        internal Uri ResolveRootUri () {
            return packageTemplate.CurrentUri;
        }

        /// <summary>
        /// Builds the PackageTemplate from all arguments (flags and imageReader go only to it),
        /// keeps the rest for parsing and copying, then scans the template's pages.
        /// </summary>
        public TemplateEngine(
            Package                                 package,
            Func<object, string, string[], object>[] processors,
            Regex                                   pattern,
            CancellationToken                       cancellation,
            int                                     limit,
            int                                     flags,
            Func<XDocument, ImageInfo>              imageReader,
            ITemplate                               template) {

            // All tag state starts empty and counter begins at 1.
            buffer      = new SB (4096);
            tagMap  = new Dictionary<string, SlidingBuffer<PackagePartRenderer>>();
            pages               = new List<PartDocument>();
            counter               = 1;
            seenNames  = new HashSet<string>();
            elements   = new List<ElementRef>(512);

            selection    = new List<PackagePartRenderer>(16);

            packageTemplate            = new PackageTemplate(package, processors, pattern, cancellation, limit, flags, imageReader);
            this.processors  = processors;
            tagPattern    = pattern;
            this.cancellation    = cancellation;
            this.limit  = limit;
            templateState    = template;

            // Scanning comes last because Fill reads tagPattern, cancellation and packageTemplate,
            // which must be set first.
            Initialize(packageTemplate.Pages);
        }

        /// <summary>
        /// Used by Clone: shares packageTemplate and settings with the source engine but starts
        /// with empty queues and an empty page list; Clone calls Initialize itself with the copied
        /// pages.
        /// </summary>
        TemplateEngine(TemplateEngine a, ITemplate c) {
            buffer      = new SB (4096);
            tagMap  = new Dictionary<string, SlidingBuffer<PackagePartRenderer>>();
            pages               = new List<PartDocument>();
            counter               = 1;
            seenNames  = new HashSet<string>();
            elements   = new List<ElementRef>(512);

            selection = new List<PackagePartRenderer>(16);

            packageTemplate            = a.packageTemplate;
            processors  = a.processors;
            tagPattern    = a.tagPattern;
            cancellation    = a.cancellation;
            limit  = a.limit;
            templateState    = c;
        }

        /// <summary>
        /// Adds the parts to pages and scans each at TEXT level, then its linked part, if any, at
        /// LINKED level. Metadata is null on these scans, which ParseTags receives as true. Queues
        /// are initialized only after every scan, so each one already holds all fields from these
        /// pages.
        /// </summary>
        void Initialize (IEnumerable<PartDocument> parts) {
            pages.AddRange(parts);

            foreach (var it in parts) {
                Fill(new [] { it.Document.Root }, null, it.Part, null, XmlSettingsReader.SettingsLevel.TEXT);
                var sp = packageTemplate.GetLinkedPart(it.Part);
                if (sp != null) {
                    // The page part, not the linked part, is passed, so IsMember and the part
                    // indexes treat these fields as belonging to the page.
                    Fill(new [] { sp.Document.Root }, null, it.Part, null, XmlSettingsReader.SettingsLevel.LINKED);
                }
            }

            foreach (var list in tagMap.Values) {
                list.Initialize();
            }
        }

        /// <summary>
        /// Collects tag sources under the roots into elements and their texts into buffer in
        /// document order, then parses the joined text, so a tag can span several text elements.
        /// except is null on first scans and holds the resized tag names when copies are scanned.
        /// </summary>
        void Fill (IEnumerable<XElement> roots, HashSet<string> except,
            PackagePart part, string[] metadata, XmlSettingsReader.SettingsLevel level) {

            var nodes = elements;
            if (++fillCount == 1024) {
                cancellation.ThrowIfCancellationRequested();
                fillCount = 0;
            }

            nodes.Clear();
            var sb = buffer;
            sb.Length = 0;

            // Reset per scan, so a relationship id seen in one copy is taken again when a later
            // scan covers another copy.
            seenNames.Clear();
            // IsMember reads these two fields while ParseTags runs in the second Fill.
            currentPartIndex = packageTemplate.partCounts[part];
            currentPart = part;
            // Walks descendants of all roots in document order; the roots themselves are not
            // tested.
            foreach (var it in roots.Descendants()) {
                // Every text element is added with its value, tag or not, keeping its place in the
                // joined text.
                if (it.Name == XmlNames2.TextName) {
                    var text = it.Value;
                    sb.Append(text);
                    nodes.Add(new ElementRef(it, text));
                }
                else if (it.Name == XmlNames2.HyperlinkName) {
                    // The relationship id is resolved to its target in this part; only targets
                    // that match the pattern after the replacements below become sources.
                    var name = it.Attribute(PackageHelper.RelationshipName);
                    if (name != null && seenNames.Add(name.Value)) {
                        var target = name.Value;
                        var text = packageTemplate.GetRelationshipTarget(target, part);
                        if (text != null) {
                            // A fixed chain of string-table replacements normalizes the target
                            // before matching.
                            text = text.Replace(StringTable.jbq(14236), StringTable.jbq(14246)).Replace(StringTable.jbq(14252), StringTable.jbq(46))
                                .Replace(StringTable.jbq(14262), StringTable.jbq(14246)).Replace(StringTable.jbq(14272), StringTable.jbq(46))
                                .Replace(StringTable.jbq(14282), StringTable.jbq(14292)).Replace(StringTable.jbq(14298), StringTable.jbq(60))
                                .Replace(StringTable.jbq(14308), StringTable.jbq(14292)).Replace(StringTable.jbq(14318), StringTable.jbq(60))
                                .Replace(StringTable.jbq(14328), StringTable.jbq(14338)).Replace(StringTable.jbq(14344), StringTable.jbq(74))
                                .Replace(StringTable.jbq(14354), StringTable.jbq(14338)).Replace(StringTable.jbq(14364), StringTable.jbq(74));

                            if (TagHelper.IsTagMatch(text, tagPattern)) {
                                sb.Append(text);
                                // The setter writes a rendered value back as the relationship
                                // target for this id and part, not into the element.
                                Action<object> f = v => packageTemplate.SetRelationshipTarget(target, part, v.ToString());
                                nodes.Add(new ElementRef(
                                    new SourceElement(it, it.Name, text, f, null), text));
                            }
                        }
                    }
                }
                else if (it.Name == XmlNames2.ChartName) {
                    // BuildPageRef may return null, and then the chart adds nothing; otherwise
                    // each remaining field of each workbook tag becomes a source whose Dispatch
                    // receives the value.
                    var cap = packageTemplate.BuildPageRef(it, part);
                    if (cap != null) {
                        foreach (var target in cap.workbookStore.Tags) {
                            foreach (var field in cap.workbookStore.GetEntry(target).Remaining()) {
                                sb.Append(field.Name);
                                var element = new TypedElement<ChartExpander>(it, it.Name,
                                        field.Name, field.Dispatch, null, cap);
                                nodes.Add(new ElementRef(element, field.Name));
                            }
                        }
                    }
                }
                else if (it.Name == XmlNames2.ReferenceName) {
                    // A reference element counts only when its string-table attribute matches the
                    // pattern; that attribute's SetValue is the setter, and the source is reported
                    // under ImageRelatedName.
                    var url = it.Attribute(StringTable.jbq(10236));
                    if (url != null && TagHelper.IsTagMatch(url.Value, tagPattern)) {
                        var text = url.Value;
                        sb.Append(text);
                        nodes.Add(new ElementRef(
                            new SourceElement(it, PackageHelper.ImageRelatedName, text, url.SetValue, null),
                            text));
                    }
                }
            }

            // A null list means the new renderers are not collected for the caller.
            Fill(part, except, metadata, nodes, sb.ToString(), null, level);
        }

        /// <summary>
        /// Predicate for InsertSorted: true when the field lies after the scan in progress. A later
        /// part is after and an earlier part is not; in the same part IsAfterFirstElement decides
        /// against lastElement. Example: scanning part index 2, a field in part index 3 gives true
        /// and one in index 1 gives false.
        /// </summary>
        bool IsMember (PackagePartRenderer field) {
            // The dictionary lookup is skipped when the field is in the part being scanned.
            var pos = field.Part != currentPart ? packageTemplate.partCounts[field.Part] : currentPartIndex;
            if (pos > currentPartIndex) return true;
            if (pos != currentPartIndex) return false;
            return field.IsAfterFirstElement(lastElement);
        }

        /// <summary>
        /// Parses the joined text s; for each tag found it creates a renderer over nodes, inserts
        /// it into the tag's queue by document position and, when it has a trailing segment, also
        /// registers it under that name.
        /// </summary>
        void Fill (PackagePart part, HashSet<string> except, string[] metadata,
                List<ElementRef> nodes, string s, List<PackagePartRenderer> list,
                XmlSettingsReader.SettingsLevel level) {

            // Set before parsing because IsMember reads it from inside the callback; an empty scan
            // leaves it null.
            lastElement = nodes.Count == 0 ? null : nodes [nodes.Count-1].Element;
            // metadata == null is true for the scans from Initialize, which pass null.
            TagHelper.ParseTags<PackagePartRenderer>(tagPattern, tagMap, s,
                packageTemplate.replacements, packageTemplate.tables, metadata == null,
                (t, fl) => {
                    var field = PackagePartRenderer.Create(t, nodes, part, metadata, level, buffer);
                    fl.InsertSorted(field, IsMember);

                    if (field.HasTrailingSegment())
                        fl.AddToTag(field.GetTrailingSegment(), field);

                    // When copies are scanned, a tag outside except that already has a live field
                    // is tied to that field's name. If the queue head has no trailing segment it
                    // is named first, from its last context value or a generated name, and the new
                    // field takes the same name. Example: counter 5 and no context values gives
                    // the head the generated name ending in 5, and counter moves to 6.
                    SlidingBuffer<PackagePartRenderer> extra;
                    if (except != null && !except.Contains(t.Extra) &&
                            tagMap.TryGetValue(t.Extra, out extra) && extra.Available() > 0) {

                        var first = extra.Current();
                        if (!first.HasTrailingSegment()) {
                            var val = first.Context.Values.Length != 0 ?
                                    first.Context.Values [first.Context.Values.Length-1] :
                                    StringTable.jbq(15268) + counter++;
                            first.SetPartName(val, extra);
                        }
                        field.SetPartName(first.GetTrailingSegment(), extra);
                    }

                    // Only the chart expansion passes a list, to pair new renderers with their
                    // writers.
                    if (list != null)
                        list.Add(field);
                    return true;
                });
        }

        /// <summary>
        /// Tags with a queue in the map; tags removed by clearing or page removal no longer appear.
        /// </summary>
        public IEnumerable<string> Tags { get { return tagMap.Keys; } }

        /// <summary>
        /// An unknown tag or an empty queue gives EmptyMetadata; with all, the names of the whole
        /// queue are returned, otherwise the current renderer's arguments.
        /// </summary>
        public string[] GetMetadata (string tag, bool all) {
            SlidingBuffer<PackagePartRenderer> list;
            return
                !tagMap.TryGetValue(tag, out list) ? EmptyMetadata :
                all ? list.NameList() :
                list.Available() == 0 ? EmptyMetadata :
                list.Current().GetRequest().Arguments;
        }

        /// <summary>
        /// Null for a negative index, an unknown tag or no entry at index; otherwise that entry's
        /// path segments. The cache is refreshed when the tag changes or the last lookup failed.
        /// </summary>
        public string[] GetMetadata (string tag, int index) {
            if (index < 0) return null;
            if (cachedTag != tag || cachedList == null) {
                cachedTag = tag;
                if (!tagMap.TryGetValue(tag, out cachedList)) return null;
            }
            var it = cachedList.Peek(index);
            return it == null ? null : it.PathSegments;
        }

        /// <summary>
        /// Chains the processors with the tag name and the renderer's arguments; with none, the
        /// value comes back unchanged.
        /// </summary>
        object Process (object o, string name, string[] metadata) {
            for (var i = 0; i < processors.Length; ++i) {
                o = processors[i] (o, name, metadata);
            }
            return o;
        }

        /// <summary>
        /// Takes the first renderer for tag, processes the value with that renderer's arguments,
        /// records it in templateState and then renders it. False when the tag has no renderer.
        /// </summary>
        public bool Replace (string tag, object o) {

            var first = TagHelper.TakeFirst<PackagePartRenderer>(tagMap, tag, true);
            if (first == null) return false;

            var value = Process(o, tag, first.GetRequest().Arguments);
            templateState.Replace(tag, value);

            first.Render(value, packageTemplate);

            return true;
        }

        /// <summary>
        /// Like Replace, but takes the renderer at index. When that renderer has a trailing
        /// segment, the queue is searched from index on for the next entry with the same name and
        /// its position is returned; -1 when there is none, the renderer is unnamed or the tag is
        /// gone.
        /// </summary>
        public int Replace (string tag, int index, object o) {

            var first = TagHelper.TakeAt<PackagePartRenderer>(tagMap, tag, index, true);
            if (first == null) return -1;

            var value = Process(o, tag, first.GetRequest().Arguments);

            templateState.Replace(tag, index, value);
            first.Render(value, packageTemplate);

            if (!first.HasTrailingSegment()) return -1;

            SlidingBuffer<PackagePartRenderer> fl;
            if (!tagMap.TryGetValue(tag, out fl))
                return -1;

            var name = first.GetTrailingSegment();
            // y is read once, so the search covers the queue as it stands after the take.
            for (int x = index, y = fl.Available(); x < y; ++x) {
                var item = fl.Peek(x);
                if (item.HasTrailingSegment() && item.GetTrailingSegment() == name)
                    return x;
            }
            return -1;
        }

        /// <summary>
        /// Widens list with neighbouring queue entries and returns whether those neighbours differ
        /// in part or context. A renderer carrying the string-table name stops it. If every
        /// renderer is keyless and unnamed, adjacent keyless unnamed entries after trim are added.
        /// If none is, same-part entries sharing a trailing name, or unnamed ones with the head's
        /// last path segment, are added. A mixed list is left unchanged.
        /// </summary>
        bool ApplyAfter (IEnumerable<string> tags, List<PackagePartRenderer> list,
            PackagePart part, int trim) {

            if (list.Any(it => it.ContainsName(StringTable.jbq(14390)))) return false;

            var nearby = list.Count (it => it.Context.HasNoKeys && !it.HasTrailingSegment());
            // Example: trim 0 and a queue of three keyless unnamed entries from one part and item:
            // entries 1 and 2 join list and distinct stays false; an entry from another part would
            // make it true.
            if (nearby == list.Count) {
                var distinct = false;

                foreach (var tag in tags) {
                    SlidingBuffer<PackagePartRenderer> fl;
                    if (!tagMap.TryGetValue(tag, out fl)) continue;

                    var first = fl.Peek(trim);
                    var info = first.Context;
                    for (int y = fl.Available(), x = trim+1; x < y; ++x) {
                        var adj = fl.Peek(x);
                        var ai = adj.Context;
                        // The run stops at the first entry that has keys or a name.
                        if (!ai.HasNoKeys || adj.HasTrailingSegment())
                            break;

                        distinct = distinct ||
                                adj.Part != first.Part          ||
                                ai.Item != info.Item            ||
                                ai.IsEnabled != info.IsEnabled  ||
                                ai.Container != info.Container  ||
                                ai.Owner != info.Owner          ||
                                ai.Ancestor != info.Ancestor;

                        list.Add(adj);
                    }
                }
                return distinct;
            }

            if (nearby == 0) {
                var set = new HashSet<string>();
                foreach (var item in list) {
                    var name = item.GetTrailingSegment();
                    if (name != null)
                        set.Add(name);
                }

                // With no names in the list, a queue scan stops at its first non-matching entry;
                // otherwise non-matching entries are skipped and the scan goes on.
                var leaf = set.Count == 0;
                foreach (var tag in tags) {
                    SlidingBuffer<PackagePartRenderer> fl;
                    if (!tagMap.TryGetValue(tag, out fl)) continue;

                    var sn = fl.Available();
                    var head = fl.Current();
                    var ip = head.PathSegments.Length > 0 ? head.PathSegments [head.PathSegments.Length-1] : null;
                    // Starts after the head, whose last path segment is the reference for unnamed
                    // entries.
                    for (var index = 1; index < sn; ++index) {
                        var next = fl.Peek(index);
                        var fc = next.PathSegments.Length > 0 ?
                            next.PathSegments [next.PathSegments.Length-1] : null;

                        if (next.Part == part && (
                            (next.HasTrailingSegment() && set.Contains(next.GetTrailingSegment())) ||
                            (!next.HasTrailingSegment() && ip == fc))) {
                            list.Add(next);
                        }
                        else if (leaf) break;
                    }
                }
            }

            // Only the keyless branch can report distinct neighbours.
            return false;
        }

        /// <summary>
        /// Copies or removes whole pages, from the first to the last page holding any of parts.
        /// With count below 1 the pages are removed and their renderers dropped from all queues;
        /// otherwise count - 1 copies are made and each is scanned with indexed metadata.
        /// </summary>
        void Duplicate (
            int count, List<PackagePartRenderer> list, string meta,
            HashSet<PackagePart> parts) {

            var index = pages.FindIndex(it => parts.Contains(it.Part));
            int last;
            if (parts.Count == 1) {
                last = index;
            }
            else {
                last = pages.FindLastIndex(it => parts.Contains(it.Part));
            }

            var range = pages.GetRange(index, last - index + 1);
            if (count < 1) {
                var removed = packageTemplate.RemovePages(range);
                // Pairs are collected first so no queue changes while the map is being enumerated.
                var items = (from kv in tagMap
                             from val in kv.Value.Remaining()
                             where removed.Contains(val.Part)
                             select new { kv, val }).ToList();

                foreach (var it in items) {
                    var fl = it.kv.Value;
                    fl.Remove(it.val);
                    if (fl.Available() == 0) {
                        tagMap.Remove(it.kv.Key);
                    }
                }
                return;
            }

            // sets holds one list per copy, each giving the copied parts and their levels.
            var sets = packageTemplate.DuplicatePages(count - 1, range);

            var roots = new HashSet<string>();
            foreach (var item in list)
                roots.Add (item.GetRequest().Extra);

            // When the resized tags are all the tags, nothing is left to link, so scans of the
            // copies get no except set.
            if (roots.Count == tagMap.Count) {
                roots = null;
            }

            for (var c = 0; c < sets.Count; ++c) {
                var intersect = sets [c];
                // Example: with last at 4 and a range of 2 pages, the copies go at 5, 7 and so on,
                // after the range as DuplicatePages puts them. Only TEXT parts go into the page list.
                pages.InsertRange(last + 1 + c * range.Count,
                    intersect.FindAll(it => it.Kind == XmlSettingsReader.SettingsLevel.TEXT).Select(it => it.Part));

                // Copy c gets names indexed by c from meta.
                var postfix = PackageHelper.ToIndexedNames(meta, c, true);

                foreach (var item in intersect) {
                    // Scanned at item.Kind, so linked parts keep their level in the copies.
                    Fill(new [] { item.Part.Document.Root },
                        roots, item.Part.Part, postfix, item.Kind);
                }
            }
        }

        /// <summary>
        /// Resizes the fields for tags to count copies; 0 removes them and 1 only names them.
        /// ApplyAfter widens the selection. Fields with an owner get chart rows, enabled fields
        /// their containers, fields with an item their groups, the rest table rows; complex or
        /// non-nested selections get whole pages. False for null tags, a negative count or when no
        /// fields are taken.
        /// </summary>
        public bool Resize (IEnumerable<string> tags, int count) {
            if (tags == null || count < 0) return false;

            var list = selection;
            if (!TagHelper.TakeTags<PackagePartRenderer>(tags, tagMap, count == 0, list) || count < 0)
                return false;
            cancellation.ThrowIfCancellationRequested();

            templateState.Resize(tags, count);

            var part = list [0].Part;

            var complex = list.Any (it => it.ContainsName(StringTable.jbq(14412)));
            // trim is -1 when removing, 0 otherwise.
            var distinct = ApplyAfter(tags, list, part, count == 0 ? -1 : 0);

            // When complex is set, no ancestors are collected, and roots stays null. The later checks
            // read roots only when complex is false.
            var roots = complex ? null : PackageHelper.ToDistinctSet(list, it => it.Context.Ancestor);

            if (count > 1)
                TagHelper.CheckPositions(limit, list);

            // nested holds when every field sits in an enabled container, under an item or in a
            // chart owner.
            var nested = !complex && list.TrueForAll(it =>
                it.Context.IsEnabled || it.Context.Item != null || it.Context.Owner != null);

            // Fields under more than one ancestor with no trailing segments fall back to page
            // duplication. The exception is when distinct holds and one tag alone covers all those
            // ancestors.
            if (!complex && nested && roots.Count > 1 && list.TrueForAll(it => !it.HasTrailingSegment())) {
                complex = true;
                if (distinct) {
                    foreach (var tag in tags) {
                        var hs = PackageHelper.ToDistinctSet(
                            list.FindAll(it => it.GetRequest().Extra == tag),
                            it => it.Context.Ancestor);
                        if (hs.IsProperSupersetOf(roots) || hs.SetEquals(roots)) {
                            complex = false;
                            break;
                        }
                    }
                }
            }

            if (!complex && nested) {
                // A new generated name for this resize, used as the base of the copies' indexed
                // metadata.
                var meta = StringTable.jbq(14374) + counter++;
                // enabled holds ancestors of enabled fields, items the items of fields without an
                // owner, owners the chart owners whose item is not already in items.
                var enabled = PackageHelper.ToDistinctSet(list, it => it.Context.IsEnabled ? it.Context.Ancestor : null);
                var items = PackageHelper.ToDistinctSet(list, it => it.Context.Owner != null ? null : it.Context.Item);
                var owners = PackageHelper.ToDistinctSet<PackagePartRenderer, ChartExpander>(list, it => {
                    var ctx = it.Context;
                    if (ctx.Owner == null) return null;
                    return ctx.Item == null || !items.Contains(ctx.Item) ? ctx.Owner : null;
                });

                // Example: one enabled ancestor and one item give 2 > 1, so flag is set and every
                // field is named meta; a single structure without distinct neighbours leaves names
                // alone.
                var flag = owners.Count + enabled.Count + items.Count > 1 || distinct;
                if (flag && count > 0) {
                    foreach (var item in list) {
                        item.SetPartName(meta, tagMap [item.GetRequest().Extra]);
                    }
                }
                // After naming, one copy needs no duplication.
                if (count == 1) {
                    return true;
                }

                // Tag names of the whole selection, passed as except so scans of the copies don't
                // relink these tags.
                var names = new HashSet<string>();
                foreach (var item in list)
                    names.Add(item.GetRequest().Extra);

                // Chart-owned fields are expanded by their owner's rows, in one call for a single
                // owner or one per owner group; other fields go on to the next branches.
                if (owners.Count > 0) {
                    var owned = list.FindAll(it => it.Context.Owner != null);
                    if (owners.Count == 1) {
                        Duplicate(tags, names, count, owned [0].Context.Owner, part, meta);
                    }
                    else {
                        foreach (var owner in owners) {
                            var group = owned.FindAll(it => it.Context.Owner == owner);
                            Duplicate(group.Select(it => it.GetRequest().Extra), names, count,
                                owner, group [0].Part, meta);
                        }
                    }
                    if (owned.Count == list.Count) {
                        return true;
                    }
                    foreach (var item in owned)
                        list.Remove(item);
                }

                // If every remaining field is enabled and in the first part, the container under
                // each enabled ancestor is duplicated and the resize ends.
                if (enabled.Count > 0 && list.TrueForAll(it => it.Context.IsEnabled && it.Part == part)) {
                    foreach (var ancestor in enabled) {
                        DuplicateContainers(names, count,
                            list.FindAll(it => it.Context.Ancestor == ancestor), meta, flag);
                    }
                    return true;
                }

                if (enabled.Count > 0) {
                    // Enabled fields with no item are duplicated by container and removed; those
                    // with an item fall through.
                    var free = list.FindAll(it => it.Context.IsEnabled && it.Context.Item == null);
                    if (free.Count > 0) {
                        foreach (var ancestor in enabled) {
                            DuplicateContainers(names, count,
                                free.FindAll(it => it.Context.Ancestor == ancestor), meta, flag);
                        }
                        if (free.Count == list.Count) {
                            return true;
                        }
                        foreach (var item in free)
                            list.Remove(item);
                    }
                }

                // Fields all under one common item are duplicated as a single group run.
                var children = list.FindAll(it => it.Context.Item != null);
                var anchor = children.Count > 0 ? children [0].Context.Item : null;
                if (children.Count == list.Count && anchor != null &&
                        children.TrueForAll(it => it.Context.Item == anchor)) {
                    DuplicateGroups(names, count, children, meta, flag);
                    return true;
                }

                // For fields in the first part outside enabled containers: one item gives one run;
                // with several, each item whose fields lie under exactly one of those items gets
                // its own run.
                if (children.TrueForAll(it => !it.Context.IsEnabled && it.Part == part)) {
                    if (items.Count == 1) {
                        DuplicateGroups(names, count, children, meta, flag);
                    }
                    else {
                        var singles = PackageHelper.ToDistinctSet(
                            children.FindAll(it => it.Context.Ancestors.Count(e => items.Contains(e)) == 1),
                            it => it.Context.Item);
                        foreach (var child in singles) {
                            DuplicateGroups(names, count,
                                children.FindAll(it => it.Context.Item == child), meta, flag);
                        }
                    }
                    if (children.Count == list.Count) {
                        return true;
                    }
                    foreach (var item in children)
                        list.Remove(item);
                }

                // The rest is grouped by its first TableName ancestor. Each group is duplicated
                // between the rows that hold its first and last groups.
                var groups = (from field in list
                              let top = field.Context.Ancestors.Find(e => e.Name == XmlNames2.TableName)
                              group field by top into g
                              select g.ToList()).ToList();

                foreach (var ws in groups) {
                    var table = FindCommonTable(ws);
                    // Sorting by group makes the first and last entries bound the rows to copy.
                    var all = ws.OrderBy(it => it.Context.Group, OrderComparer).ToList();
                    var rows = table.Elements(XmlNames2.RowName).ToList();
                    var firstGroup = all [0].Context.Group;
                    var lastGroup = all [all.Count-1].Context.Group;
                    // The start row matches the first group or contains it, as the end row does
                    // for the last group.
                    var start = rows.Find(it => firstGroup == it || it.DescendantsAndSelf().Contains(firstGroup));
                    var end = rows.Find(it => lastGroup == it || it.DescendantsAndSelf().Contains(lastGroup));
                    XmlDuplicate(names, count, start, end, meta, flag, all, XmlSettingsReader.SettingsLevel.TEXT);
                }
                return true;
            }

            // Page fallback: fields are named meta_id only when ApplyAfter found distinct
            // neighbours.
            var meta_id = StringTable.jbq(14374) + counter++;
            if (distinct && count > 0) {
                foreach (var item in list) {
                    item.SetPartName(meta_id, tagMap [item.GetRequest().Extra]);
                }
            }
            if (count == 1) {
                return true;
            }

            // Every page holding a selected field joins the range.
            var curpart = new HashSet<PackagePart> ();
            foreach (var it in list) {
                curpart.Add(it.Part);
            }

            Duplicate(count, list, meta_id, curpart);
            return true;
        }

        /// <summary>
        /// Position-based resize; count 1 returns true at once without taking fields or telling
        /// templateState. Fields in more than one part or carrying the string-table name go to page
        /// duplication. A single ancestor with exactly one owner, enabled ancestor or item is
        /// duplicated by that structure; anything else by pages.
        /// </summary>
        public bool Resize (IEnumerable<TagPosition> tags, int count) {
            if (tags == null || count < 0) return false;
            if (count == 1) return true;

            cancellation.ThrowIfCancellationRequested();

            var positions = TagHelper.TakeByPositions<PackagePartRenderer>(tags, tagMap, count == 0, selection);
            if (positions.Count == 0) return false;

            templateState.Resize(tags, count);

            var list = selection;
            var parts = PackageHelper.ToDistinctSet(list, it => it.Part);
            var complex = list.Any(it => it.ContainsName(StringTable.jbq(14412))) || parts.Count > 1;
            var roots = complex ? null : PackageHelper.ToDistinctSet(list, it => it.Context.Ancestor);

            if (count > 1)
                TagHelper.CheckPositions(limit, list);

            var part = list [0].Part;
            // simple needs one ancestor and every field enabled, under an item or owned.
            var simple = !complex && roots.Count == 1 && list.TrueForAll(it =>
                it.Context.IsEnabled || it.Context.Item != null || it.Context.Owner != null);

            var enabled = !simple ? EmptyElements :
                PackageHelper.ToDistinctSet(list, it => it.Context.IsEnabled ? it.Context.Ancestor : null);
            var items = !simple ? EmptyElements :
                PackageHelper.ToDistinctSet(list, it => it.Context.Owner != null ? null : it.Context.Item);
            var owners = simple ? PackageHelper.ToDistinctSet<PackagePartRenderer, ChartExpander>(list, it => {
                var ctx = it.Context;
                if (ctx.Owner == null) return null;
                return ctx.Item == null || !items.Contains(ctx.Item) ? ctx.Owner : null;
            }) : EmptyExpanders;

            // meta is the base of the copies' indexed metadata; fields on this path are not
            // renamed first.
            var meta = StringTable.jbq(14374) + counter++;
            if (simple && owners.Count + enabled.Count + items.Count == 1) {
                var names = new HashSet<string>();
                foreach (var item in list)
                    names.Add(item.GetRequest().Extra);

                if (owners.Count > 0) {
                    // positions.Keys supplies the tag names for the row expansion.
                    Duplicate(positions.Keys, names, count, list [0].Context.Owner, part, meta);
                }
                else if (enabled.Count > 0) {
                    DuplicateContainers(names, count, list, meta, false);
                }
                else {
                    DuplicateGroups(names, count, list, meta, false);
                }
            }
            else {
                Duplicate(count, list, meta, parts);
            }
            return true;
        }

        /// <summary>
        /// Expands the chart rows for tags through ExpandRows, which fills fls with the new
        /// writers; its false is returned. Each writer's name becomes a chart source on the chart
        /// root, and the joined names are parsed as one scan with meta as except and EmptyMetadata,
        /// collecting the new renderers.
        /// </summary>
        bool Duplicate (
            IEnumerable<string>   tags,
            HashSet<string>       meta,
            int                   count,
            ChartExpander         piv,
            PackagePart           part,
            string                after) {

            var fls = new List<DocumentPartWriter> ();
            if (!piv.ExpandRows(tags, count, fls, after)) return false;

            // Create as separate fields:
            var nl = new List<ElementRef> ();
            var sb = buffer;
            sb.Length = 0;
            foreach (var it in fls) {
                sb.Append (it.Name);
                var ca = new TypedElement<ChartExpander> (piv.RootElement, XmlNames2.ChartName,
                        it.Name, it.Dispatch, null, piv);
                nl.Add (new ElementRef (ca, it.Name));
            }
            var fin = new List<PackagePartRenderer> (nl.Count);
            Fill (part, meta, EmptyMetadata, nl, sb.ToString (), fin, XmlSettingsReader.SettingsLevel.TEXT);

            // Apply metadata to the inserted fields.
            for (var i = 0; i < fls.Count && i < fin.Count; ++i) {
                var fl = fls [i];
                fin [i].SetPartName (fl.Label, tagMap [fl.Source.Extra]);
            }
            return true;
        }

        /// <summary>
        /// Returns the TableName ancestor common to every field, taking the last match in the first
        /// field's ancestor order. Returns null when no such ancestor is shared.
        /// </summary>
        static XElement FindCommonTable (List<PackagePartRenderer> list) {
            var roots = list [0].Context.Ancestors;
            roots = roots.FindAll (it => it.Name == XmlNames2.TableName);

            // Example: the first field lies under tables T1 and T2 and the second only under T1,
            // so roots narrows to T1, which is returned.
            for (var i = 1; i < list.Count; ++i) {
                roots = roots.FindAll (it =>
                    list [i].Context.Ancestors.Contains(it));
            }

            return roots.Count == 0 ? null : roots [roots.Count-1];
        }

        /// <summary>
        /// Copies, count times, the rows from the first to the last group in document order, or
        /// clears them for 0; list is sorted in place.
        /// </summary>
        void DuplicateGroups (HashSet<string> meta, int count,
            List<PackagePartRenderer> list, string meta_id, bool postfix) {

            list.Sort (
                (a, b) => OrderComparer.Compare (a.Context.Group, b.Context.Group));

            var first = list [0].Context.Group;
            var last = list [list.Count-1].Context.Group;
            // The enclosing TableName element is found before clearing, while first is still in
            // the tree.
            var table = count == 0 ? PackageHelper.FindAncestor(first, XmlNames2.TableName) : null;

            XmlDuplicate(meta, count,
                first, last, meta_id, postfix, list, XmlSettingsReader.SettingsLevel.TEXT);

            // If the cleared element still has a RowName child, it is kept. Otherwise its KeyName
            // ancestor is cleared as well.
            if (count == 0 && table != null) {
                var row = table.Element(XmlNames2.RowName);
                if (row != null)
                    return;

                var z = PackageHelper.FindAncestor(table, XmlNames2.KeyName);
                if (z != null) {
                    XmlClear(new [] { z });
                }
            }
        }

        /// <summary>
        /// Splits the fields by context level; for each level it duplicates the sibling range from
        /// the earliest to the latest container and passes the level, so copies are scanned at it.
        /// An empty list does nothing.
        /// </summary>
        void DuplicateContainers (HashSet<string> meta, int count,
                List<PackagePartRenderer> list, string meta_id, bool postfix) {

            if (list.Count == 0) return;

            var levels = PackageHelper.ToDistinctSet(list, it => it.Context.Level);
            foreach (var level in levels) {
                List<PackagePartRenderer> pl;
                // With a single level the whole list is used without filtering.
                if (levels.Count != 1) {
                    pl = list.FindAll(it => it.Context.Level == level);
                } else {
                    pl = list;
                }

                var first = pl [0].Context.Container;
                var last  = first;
                // Example: containers C2, C1, C3 in list order with C1 first in the document:
                // first becomes C1 and last C3.
                for (var i = 1; i < pl.Count; ++i) {
                    var node = pl [i].Context.Container;
                    if (first.IsAfter (node))
                        first = node;

                    if (last.IsBefore (node))
                        last = node;
                }
                XmlDuplicate(meta, count, first, last, meta_id, postfix, pl, level);
            }
        }

        /// <summary>
        /// Removes nodes from the document together with every renderer touching them or their
        /// descendants, and drops tags whose queues empty.
        /// </summary>
        void XmlClear (IEnumerable<XElement> nodes) {
            var scope = new HashSet<XElement>(nodes.SelectMany(it => it.DescendantsAndSelf()));
            // Pairs are gathered before removal so no queue changes while the map is enumerated.
            var items = (from kv in tagMap
                         from val in kv.Value.Remaining()
                         where val.OverlapsElements(scope)
                         select new { kv, val }).ToList();

            foreach (var it in items) {
                var fl = it.kv.Value;
                fl.Remove(it.val);
                if (fl.Available() == 0) {
                    tagMap.Remove(it.kv.Key);
                }
            }

            var keys = new HashSet<XElement>();

            foreach (var node in nodes) {

                // The parent is read before Remove detaches the node.
                var p = node.Parent;
                node.Remove();
                if (p.Name == XmlNames2.TextBodyName)
                    keys.Add (p);
            }
            // A TextBodyName parent left without a ParagraphName child is removed. A ListName above
            // it is also removed once it has no TextBodyName children.
            foreach (var it in keys) {
                var p = it.Element(XmlNames2.ParagraphName);
                if (p != null) continue;

                var r = it.Parent;
                if (r == null) continue;
                it.Remove();
                if (r.Name != XmlNames2.ListName) continue;

                var z = r.Element(XmlNames2.TextBodyName);
                if (z == null) {
                    r.Remove();
                }
            }
        }

        /// <summary>
        /// Duplicates the sibling run from first to last so there are count runs in all, or clears
        /// it when count is 0. Each copy goes after the previous one, has its links rewritten when
        /// needed, and is scanned at level t with metadata indexed 1 to count - 1 from meta_id.
        /// </summary>
        void XmlDuplicate (
            HashSet<string> meta, int count,
            XElement first, XElement last, string meta_id, bool postfix,
            List<PackagePartRenderer> list, XmlSettingsReader.SettingsLevel t) {

            // Collect nodes to be duplicated:
            var nodes = PackageHelper.CollectSiblings (first, last);

            if (count == 0) {
                XmlClear(nodes);
                return;
            }

            var part = list [0].Part;
            var pos = nodes [nodes.Count-1];

            var hasLinks = false;
            // Links are rewritten only when some hyperlink element in the range resolves to a
            // relationship target.
            foreach (var it in nodes.DescendantsAndSelf(XmlNames2.HyperlinkName)) {
                var name = it.Attribute(PackageHelper.RelationshipName);
                if (name != null && packageTemplate.GetRelationshipTarget(name.Value, part) != null) {
                    hasLinks = true;
                    break;
                }
            }

            for (var i = 1; i < count; ++i) {
                // LINQ to XML copies nodes that already have a parent, so the originals stay and
                // the copies land right after pos.
                pos.AddAfterSelf (nodes);
                // The copies are the next nodes.Count elements after pos.
                var item = pos.ElementsAfterSelf().Take(nodes.Count).ToList();

                if (hasLinks) {
                    packageTemplate.RewriteLinks(part, item);
                }

                Fill(item, meta, part,
                    PackageHelper.ToIndexedNames(meta_id, i, postfix), t);
                // Example: run [r1, r2] and count 3: r1', r2' go after r2 with index 1, then r1'',
                // r2'' after r2' with index 2.
                pos = item [item.Count-1];
            }
        }

        /// <summary>
        /// Makes one engine per state from templateState.Clone; DuplicatePages copies every page
        /// count times, and engine i scans the TEXT parts of copy i. The source engine's queues are
        /// left as they are.
        /// </summary>
        public IEnumerable<ITemplater> Clone (int count) {
            var eis = templateState.Clone(count);
            var result = eis.Select(it => new TemplateEngine(this, it)).ToList();
            var segs = packageTemplate.DuplicatePages(count, pages);
            for (var i = 0; i < result.Count; ++i) {
                var wt = result [i];
                var intersect = segs [i];
                wt.Initialize (intersect.Where(
                    it => it.Kind == XmlSettingsReader.SettingsLevel.TEXT).Select(it => it.Part));
            }
            return result;
        }

        /// <summary>
        /// Passes the tag to PackageTemplate.Save.
        /// </summary>
        public void DropTag(string tag) { packageTemplate.Save(tag); }

        /// <summary>
        /// Document order: 1 when a follows c, 0 when equal, otherwise -1, so sorting puts earlier
        /// elements first.
        /// </summary>
        private class DocumentOrderComparer : IComparer<XElement> {
            public int Compare (XElement a, XElement c) {
                if (a.IsAfter(c)) return 1;
                return a.Equals(c) ? 0 : -1;
            }
        }
    }
}
