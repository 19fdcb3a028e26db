/*
 * Fills a word-processing template held in an OPC package by editing the loaded XML of its parts
 * in memory and writing them back. The constructor loads the main body, a fixed list of related
 * parts, the custom XML parts keyed by item id, the notes parts and selected hyperlinks, and
 * records the highest drawing, note and bookmark ids. Callers then copy body ranges with
 * BuildBlocks or BuildRepeatedBlocks, set bound values with TrySetFieldValue and add images. Each
 * copy gets fresh drawing, note, control and relationship ids from counters shared across calls.
 * Render comes last: it fixes table spans, renumbers bookmarks, adds an optional notice and saves
 * the parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using ImageData = ELVIVEX.Templater.ImageInfo;

namespace Templating
{
    /// <summary>
    /// Keeps mutable state for one package. Most edits change the in-memory XDocuments and reach
    /// the package only when Render saves them, but new image parts and cloned parts are written as
    /// soon as they are created.
    /// </summary>
    internal sealed class TemplateBuilder
    {
        /// <summary>
        /// Pairs a tag string with the elements whose runs contain it, so TrySetFieldValue can
        /// replace that tag in those runs.
        /// </summary>
        internal struct ElementBinding
        {
            public readonly string Tag;
            public readonly XElement[] Elements;

            public ElementBinding(string tag, XElement[] elements)
            {
                Tag = tag;
                Elements = elements;
            }
        }

        /// <summary>
        /// A custom XML part together with the bindings registered against it, keyed by XPath. Each
        /// XPath holds a list because several tags or element groups can be bound to the same path.
        /// </summary>
        internal class PartEntry
        {
            public readonly PartDocument Part;
            public readonly Dictionary<string, List<ElementBinding>> Bindings = new Dictionary<string, List<ElementBinding>>();

            public PartEntry(PartDocument part)
            {
                Part = part;
            }

            /// <summary>
            /// Creates the list the first time an XPath is seen. Repeated calls with the same tag
            /// and elements add duplicate entries rather than merging them.
            /// </summary>
            public void AddBinding(string xpath, string tag, XElement[] elements)
            {
                List<ElementBinding> list;
                if (!Bindings.TryGetValue(xpath, out list))
                {
                    list = new List<ElementBinding>();
                    Bindings[xpath] = list;
                }
                list.Add(new ElementBinding(tag, elements));
            }
        }

        /// <summary>
        /// One note element in a notes part: its numeric ordinal, its id attribute (null if the
        /// element has none) and the text elements it held when the NoteRef was built.
        /// </summary>
        public class NoteRef
        {
            public readonly int Ordinal;
            public readonly XAttribute IdAttribute;
            private readonly XElement element;
            public readonly XElement[] Texts;

            /// <summary>
            /// Joins the values of the text elements captured by the constructor, in document
            /// order. Text elements added to the note later are not included.
            /// </summary>
            public string BuildText
            {
                get
                {
                    var sb = new StringBuilder();
                    foreach (var text in Texts)
                        sb.Append(text.Value);
                    return sb.ToString();
                }
            }

            public NoteRef(int ordinal, XElement element)
            {
                Ordinal = ordinal;
                this.element = element;
                IdAttribute = element.Attribute(WordXmlNames.Id);
                Texts = element.Descendants(WordXmlNames.Text).ToArray();
            }

            /// <summary>
            /// Gives the note a copy with a new id and leaves the original note unchanged.
            /// </summary>
            public NoteRef Clone(int total)
            {
                // XContainer.Add clones a node that already has a parent, so this appends a deep
                // copy of the note at the end of the notes root, and LastNode is that copy.
                element.Parent.Add(element);
                var copy = element.Parent.LastNode as XElement;
                copy.SetAttributeValue(WordXmlNames.Id, total);
                return new NoteRef(total, copy);
            }
        }

        /// <summary>
        /// Result of FindFieldLocation. Attribute is set when the path ends in an attribute step;
        /// otherwise Element is set. Both are null when the named attribute is missing.
        /// </summary>
        internal struct FieldLocation
        {
            public readonly XAttribute Attribute;
            public readonly XElement Element;
            public readonly PartEntry Part;

            internal FieldLocation(XAttribute attribute, XElement element, PartEntry part)
            {
                Attribute = attribute;
                Element = element;
                Part = part;
            }
        }

        /// <summary>
        /// Values needed to write drawing markup for an added image: the owner's relationship id, a
        /// drawing-properties id, the part's file name and the size in EMU.
        /// </summary>
        public class ImageRecord
        {
            public string RelationshipId;
            public string ImageName;
            public int DocPrId;
            public long WidthEmu;
            public long HeightEmu;
        }

        /// <summary>
        /// One piece produced by BuildBlocks. Index is the zero-based repetition. Elements holds
        /// either the copied body siblings or the root of a part cloned for that repetition. Part
        /// is the package part that holds them.
        /// </summary>
        public class ContentBlock
        {
            public int Index;
            public IEnumerable<XElement> Elements;
            public PackagePart Part;
        }

        /// <summary>
        /// A data-binding XPath resolved inside a custom part. Element is the element found, or the
        /// parent of the attribute found. Ancestors lists its ancestors, parent first, as
        /// XElement.Ancestors returns them.
        /// </summary>
        public class PathMatch
        {
            public string Key;
            public string XPath;
            public XElement Element;
            public List<XElement> Ancestors;
            public bool IsAttribute;
        }

        /// <summary>
        /// Prefix is the XPath prefix up to the repeating element. Element is that template
        /// element. Count is the number of same-named siblings it had before BuildRepeatMap
        /// appended copies.
        /// </summary>
        public class RepeatInfo
        {
            public string Prefix;
            public XElement Element;
            public int Count;
        }

        /// <summary>
        /// Collects the id attributes of bookmark starts and ends that share one parsed id, so
        /// RenumberBookmarks can give each group new ids together.
        /// </summary>
        private class BookmarkSpan
        {
            public List<XAttribute> Starts = new List<XAttribute>();
            public List<XAttribute> Ends = new List<XAttribute>();

            /// <summary>
            /// The start flag chooses whether these bookmarks go into Starts or Ends. Starts and
            /// ends with the same id therefore land in one span.
            /// </summary>
            public static void Process(Dictionary<int, BookmarkSpan> mapping, List<XElement> bookmarks, bool start)
            {
                foreach (var bookmark in bookmarks)
                {
                    var attr = bookmark.Attribute(WordXmlNames.Id);
                    int mapId = -1;
                    // When parsing fails, int.TryParse sets mapId to 0. Only a missing attribute
                    // keeps the -1 group, and it is added so the group can be given new ids.
                    if (attr != null)
                        int.TryParse(attr.Value, out mapId);
                    else
                        bookmark.Add(attr = new XAttribute(WordXmlNames.Id, mapId));
                    BookmarkSpan span;
                    // A span is created the first time an id is seen. Later bookmarks with that id
                    // join it, so two starts that both carry id 3 give span 3 two entries in
                    // Starts.
                    if (!mapping.TryGetValue(mapId, out span))
                        mapping[mapId] = span = new BookmarkSpan();
                    if (start)
                        span.Starts.Add(attr);
                    else
                        span.Ends.Add(attr);
                }
            }
        }

        /// <summary>
        /// A relationship reference found in a range being copied. LocalKey is the first six
        /// characters of the element's local name and is used as the name stem of the cloned part.
        /// ContentType holds the relationship type that ClonePartReferences passes to
        /// AddRelationship.
        /// </summary>
        private struct ImageRef
        {
            public string LocalKey;
            public XAttribute IdAttribute;
            public bool IsImage;
            public string ContentType;
        }

        private readonly Package package;
        private readonly Func<object, string, string[], object>[] evaluators;
        private readonly Regex fieldPattern;
        private readonly CancellationToken cancellationToken;
        private readonly int shapeLimit;
        /// <summary>
        /// Handed to AttachDocument when an XML document is inserted in place of an element.
        /// </summary>
        internal readonly Func<XDocument, ImageData> ImageFactory;
        /// <summary>
        /// Alias pairs read from the custom part whose root is EmptyRootName. It is
        /// TagHelper.EmptyReplacements when no such part exists.
        /// </summary>
        internal readonly KeyValuePair<string, string>[] Namespaces;
        internal readonly Dictionary<string, TemplateTag[]> ContentMap = new Dictionary<string, TemplateTag[]>();
        internal readonly RelationshipCache Relationships;
        /// <summary>
        /// The loaded parts, in priority order first. ClonePartReferences appends every part it
        /// clones, and Render saves each entry.
        /// </summary>
        private readonly List<PartDocument> parts;
        /// <summary>
        /// Custom XML parts keyed by the item id read from their properties part. When two parts
        /// share an id, the first one found is kept.
        /// </summary>
        private readonly Dictionary<string, PartEntry> customParts = new Dictionary<string, PartEntry>();
        internal readonly PartDocument MainPart;
        internal readonly XElement BodyElement;
        private readonly PartDocument startNotesPart;
        private readonly PartDocument endNotesPart;
        internal readonly NumberingResolver Numbering;
        /// <summary>
        /// Maps a main-part relationship id to its target. It is seeded with hyperlinks whose
        /// targets contain certain substrings and is extended by SetRenamedId and RefreshIds.
        /// </summary>
        private readonly Dictionary<string, string> renamedIds = new Dictionary<string, string>();
        private readonly EmbeddedWorkbookRewriter rewriter;
        /// <summary>
        /// Notes keyed by their id string. The counter after it holds the highest numeric id, and
        /// each clone takes the next value.
        /// </summary>
        private readonly Dictionary<string, NoteRef> startNotes = new Dictionary<string, NoteRef>();
        private int lastStartNoteId;
        private readonly Dictionary<string, NoteRef> endNotes = new Dictionary<string, NoteRef>();
        private int lastEndNoteId;
        /// <summary>
        /// Tables registered through MarkChanged. Being a set, a table marked twice has its grid
        /// spans fixed only once in Render.
        /// </summary>
        private readonly HashSet<XElement> changedElements = new HashSet<XElement>();
        /// <summary>
        /// Reused scratch buffer for EscapeUri and ReplaceInRuns.
        /// </summary>
        private readonly StringBuilder buffer = new StringBuilder(4096);
        private static readonly List<string> priorityContentTypes;
        /// <summary>
        /// Highest bookmark id when the ids on load ran 0,1,2… in document order, otherwise -1.
        /// RenumberBookmarks compares these with the current counts.
        /// </summary>
        private readonly int startBookmarkMax;
        private readonly int endBookmarkMax;
        /// <summary>
        /// Computed once on load so that RenewUniqueIds can skip scanning copies when the body has
        /// no such controls.
        /// </summary>
        private readonly bool hasOtherControls;
        private readonly bool hasLinkedControls;
        /// <summary>
        /// Last drawing-properties id handed out. NextId, RenumberDrawingIds and
        /// ClonePartReferences all continue from it.
        /// </summary>
        private int lastId;
        /// <summary>
        /// Paragraph that BuildBlocks inserts before each copy when a separator is requested.
        /// </summary>
        private static XElement separator;
        /// <summary>
        /// Reused list that RenewUniqueIds clears at the start of every call.
        /// </summary>
        private readonly List<XElement> scratch = new List<XElement>();

        /// <summary>
        /// URI of the custom part that supplied Namespaces; stays null if there is none.
        /// </summary>
        internal Uri SourcePartUri { get; private set; }

        /// <summary>
        /// Runs once for the type, so the priority list and separator are shared by every builder.
        /// </summary>
        static TemplateBuilder()
        {
            // Main document kinds first, then the header, footer and numbering parts the constructor reads.
            priorityContentTypes = new List<string> { StringTable.jbq(45018), StringTable.jbq(45182), StringTable.jbq(44118), StringTable.jbq(44268), StringTable.jbq(45294) };
            // A paragraph holding one break of the kind FindBlockBoundary stops at.
            separator = new XElement(WordXmlNames.Paragraph, new XElement(WordXmlNames.Run, new XElement(WordXmlNames.Break, new XAttribute(WordXmlNames.BreakType, StringTable.jbq(15200)))));
        }

        public TemplateBuilder(Package package, Func<object, string, string[], object>[] mappedEvaluators, Regex extraFieldDetector, CancellationToken cancellationToken, int maxShapeId, int processImageKbSize, Func<XDocument, ImageData> processImage)
        {
            this.package = package;
            this.evaluators = mappedEvaluators;
            this.fieldPattern = extraFieldDetector;
            this.cancellationToken = cancellationToken;
            this.shapeLimit = maxShapeId;
            this.ImageFactory = processImage;
            this.Relationships = new RelationshipCache(cancellationToken);
            // Keeps only parts whose content type is in the priority list and orders them by that
            // list's index, then by shorter URI, then by URI text. For two parts of one type, a
            // 20-character URI sorts before a 21-character one.
            this.parts = this.package.GetParts()
                .Where(part => priorityContentTypes.Contains(part.ContentType))
                .OrderBy(part => priorityContentTypes.IndexOf(part.ContentType))
                .ThenBy(part => part.Uri.ToString().Length)
                .ThenBy(part => part.Uri.ToString())
                .Select(part => new PartDocument(part))
                .ToList();
            KeyValuePair<string, string>[] namespaces = TagHelper.EmptyReplacements;
            // Walks every part of one content type, follows its first relationship of a given type
            // to a properties part and reads the item id from that part's root. Parts lacking the
            // relationship, the target part or the id are skipped.
            foreach (var part in this.package.GetParts())
            {
                if (part.ContentType != StringTable.jbq(29712))
                    continue;
                var rel = Relationships.GetRelationshipsByType(part, StringTable.jbq(29746)).FirstOrDefault();
                if (rel == null)
                    continue;
                var propertiesPart = this.package.GetPart(PackageHelper.ResolveRelative(part.Uri, rel.GetTargetUri()));
                if (propertiesPart == null)
                    continue;
                var properties = PackageHelper.LoadDocument(propertiesPart);
                var itemId = properties.Root.Attribute(PackageHelper.AuxiliaryName);
                if (itemId != null && !customParts.ContainsKey(itemId.Value))
                {
                    var document = new PartDocument(part);
                    // A part with the EmptyRootName root contributes namespace aliases instead of
                    // becoming bindable. If several such parts exist, the last one read wins.
                    if (document.Document.Root.Name == PackageHelper.EmptyRootName)
                    {
                        namespaces = PackageHelper.ReadAliases(document.Document);
                        SourcePartUri = document.Part.Uri;
                    }
                    else
                    {
                        customParts[itemId.Value] = new PartEntry(document);
                    }
                }
            }
            this.Namespaces = namespaces;

            // Picks the main part by the first priority content type, falls back to the second,
            // and finally loads a part from a fixed relative URI.
            var main = parts.Find(it => it.Part.ContentType == StringTable.jbq(45018));
            if (main == null)
                main = parts.Find(it => it.Part.ContentType == StringTable.jbq(45182))
                       ?? new PartDocument(this.package.GetPart(new Uri(StringTable.jbq(43606), UriKind.Relative)));
            MainPart = main;
            BodyElement = MainPart.Document.Root.Element(WordXmlNames.Body);
            // The fallback part is not in the priority list, so it is appended here so that Render
            // saves it too.
            if (!parts.Contains(MainPart))
                parts.Add(MainPart);

            rewriter = new EmbeddedWorkbookRewriter(StringTable.jbq(43646), this.package, Relationships, mappedEvaluators,
                extraFieldDetector, cancellationToken, maxShapeId, processImageKbSize, processImage);

            // PartsOfType makes new PartDocument wrappers, so these notes parts are not the
            // instances held in parts. Only the first part of each type is used.
            startNotesPart = PartsOfType(StringTable.jbq(43658)).FirstOrDefault();
            endNotesPart = PartsOfType(StringTable.jbq(43814)).FirstOrDefault();

            // The numbering part comes from the priority list; Find returns null when the package
            // has none.
            Numbering = new NumberingResolver(parts.Find(it => it.Part.ContentType == StringTable.jbq(45294)), PartsOfType(StringTable.jbq(43968)), cancellationToken);
            // FindMaxDocPrId returns max+1 and each call starts from the previous result, so every
            // call raises lastId by at least one. For example, main ids 1–5 give 6; a later part
            // whose highest id is 2 gives 7; NextId then returns 8.
            lastId = FindMaxDocPrId(MainPart.Document.Root, -1);

            foreach (var part in parts)
            {
                if (part.Part.ContentType == StringTable.jbq(44118) || part.Part.ContentType == StringTable.jbq(44268))
                    lastId = FindMaxDocPrId(part.Document.Root, lastId);
            }

            // Main-part hyperlink relationships whose target contains any of these substrings are
            // recorded, so that copied hyperlinks pointing at them get their own relationship in
            // RefreshIds.
            var hyperlinks = Relationships.GetRelationshipsByType(MainPart.Part, StringTable.jbq(19114));
            foreach (var reference in hyperlinks)
            {
                string target = reference.Target;
                if (target.Contains(StringTable.jbq(29914)) || target.Contains(StringTable.jbq(29930)) || target.Contains(StringTable.jbq(29946))
                    || target.Contains(StringTable.jbq(29962)) || target.Contains(StringTable.jbq(29978)) || target.Contains(StringTable.jbq(29994))
                    || target.Contains(StringTable.jbq(0)) || target.Contains(StringTable.jbq(8)) || target.Contains(StringTable.jbq(16)))
                    renamedIds.Add(reference.Id, target);
            }
            lastStartNoteId = IndexNotes(startNotesPart, startNotes);
            lastEndNoteId = IndexNotes(endNotesPart, endNotes);
            startBookmarkMax = GetSequentialIdMax(MainPart.Document.Root, WordXmlNames.BookmarkStart);
            endBookmarkMax = GetSequentialIdMax(MainPart.Document.Root, WordXmlNames.BookmarkEnd);
            // The control flags stay false when the main document has no body.
            if (BodyElement != null)
            {
                hasLinkedControls = BodyElement.Descendants(WordXmlNames.XmlName54).Any();
                hasOtherControls = BodyElement.Descendants(WordXmlNames.XmlName57).Any();
            }
        }

        /// <summary>
        /// Indexes the notes that are direct children of the notes root, keyed by their id string.
        /// Elements without an id, or whose id fails TryParseDigits, are skipped. Returns the
        /// highest value found, or 0 when the part is missing or nothing parses.
        /// </summary>
        private int IndexNotes(PartDocument part, Dictionary<string, NoteRef> notes)
        {
            if (part == null)
                return 0;
            int max = 0;
            foreach (var element in part.Document.Root.Elements())
            {
                var idAttribute = element.Attribute(WordXmlNames.Id);
                if (idAttribute == null)
                    continue;
                string id = idAttribute.Value;
                int value;
                if (PackageHelper.TryParseDigits(0, id, id.Length, out value))
                {
                    if (value > max)
                        max = value;
                    notes[id] = new NoteRef(value, element);
                }
            }
            return max;
        }

        /// <summary>
        /// The query is lazy and builds new wrappers each time it is enumerated; FirstOrDefault
        /// takes the first match in package order.
        /// </summary>
        private IEnumerable<PartDocument> PartsOfType(string contentType)
        {
            return package.GetParts()
                .Where(part => part.ContentType == contentType)
                .Select(part => new PartDocument(part));
        }

        /// <summary>
        /// Looks up the note by the exact id string. Returns null when the reference has no id or
        /// no note has that id.
        /// </summary>
        public NoteRef FindStartNote(XElement element)
        {
            var idAttribute = element.Attribute(WordXmlNames.Id);
            if (idAttribute == null)
                return null;
            NoteRef result;
            startNotes.TryGetValue(idAttribute.Value, out result);
            return result;
        }

        public NoteRef FindEndNote(XElement element)
        {
            var idAttribute = element.Attribute(WordXmlNames.Id);
            if (idAttribute == null)
                return null;
            NoteRef result;
            endNotes.TryGetValue(idAttribute.Value, out result);
            return result;
        }

        public IEnumerable<PartDocument> Parts
        {
            get { return parts; }
        }

        /// <summary>
        /// Returns null for ids that were never recorded.
        /// </summary>
        public string GetRenamedId(string id)
        {
            string target;
            renamedIds.TryGetValue(id, out target);
            return target;
        }

        /// <summary>
        /// Escapes the target, records it under the id and points the main part's relationship with
        /// that id at the escaped target.
        /// </summary>
        public void SetRenamedId(string id, string target)
        {
            var resolved = PackageHelper.EscapeUri(target, buffer);
            renamedIds[id] = resolved;
            Relationships.FindRelationship(MainPart.Part, id);
            Relationships.SetRelationshipTarget(MainPart.Part, id, resolved);
        }

        /// <summary>
        /// Returns false when no custom part has that key. The XPath is stored as given and is not
        /// checked against the part.
        /// </summary>
        public bool TryAddPartBinding(string key, string xpath, string tag, XElement[] elements)
        {
            PartEntry entry;
            if (!customParts.TryGetValue(key, out entry))
                return false;
            entry.AddBinding(xpath, tag, elements);
            return true;
        }

        /// <summary>
        /// Walks a slash-separated path from the custom part's root. Each step drops any prefix
        /// before a colon and looks in the root's namespace, so children in other namespaces are
        /// not found. Returns null on an unknown key, an empty part or a missing step.
        /// </summary>
        internal FieldLocation? FindFieldLocation(string key, string xpath)
        {
            PartEntry entry;
            if (!customParts.TryGetValue(key, out entry))
                return null;
            var root = entry.Part.Document.Root;
            if (root == null)
                return null;
            // The first segment is taken as the root itself and is not compared. For "/r/a/b[2]"
            // the segments are "r", "a" and "b[2]": the walk starts at the root, takes its first
            // "a" child and then the second "b" under it.
            var segments = xpath.Substring(1).Split('/');
            var ns = root.Name.NamespaceName;
            var current = root;
            for (int i = 1; i < segments.Length; i++)
            {
                var segment = segments[i];
                // A segment that begins with this marker names an attribute of the current
                // element, after its first character is removed. The walk ends there even if more
                // segments follow.
                if (segment.StartsWith(StringTable.jbq(44418), StringComparison.Ordinal))
                    return new FieldLocation(current.Attribute(segment.Substring(1)), null, entry);
                int colon = segment.IndexOf(':');
                if (colon != -1)
                    segment = segment.Substring(colon + 1);
                int bracket = segment.LastIndexOf('[');
                if (bracket == -1)
                {
                    current = current.Element(XName.Get(segment, ns));
                }
                else if (segment.EndsWith(StringTable.jbq(44424), StringComparison.Ordinal))
                {
                    current = current.Element(XName.Get(segment.Substring(0, segment.Length - 3), ns));
                }
                else
                {
                    // Parses the text between '[' and the last character, so "b[12]" yields 12 and
                    // Skip(11) reaches the twelfth "b". Skip with a count of zero or less skips
                    // nothing, so index 0 also gives the first child.
                    int index = PackageHelper.ParseDigits(segment.Substring(bracket + 1, segment.Length - 2 - bracket));
                    current = current.Elements(XName.Get(segment.Substring(0, bracket), ns)).Skip(index - 1).FirstOrDefault();
                }
                if (current == null)
                    return null;
            }
            return new FieldLocation(null, current, entry);
        }

        /// <summary>
        /// Requires the path to resolve and at least one binding to be registered for that exact
        /// XPath. A null value is written as empty text.
        /// </summary>
        public bool TrySetFieldValue(string key, string xpath, string tag, object value)
        {
            var location = FindFieldLocation(key, xpath);
            if (!location.HasValue)
                return false;
            List<ElementBinding> bindings;
            if (!location.Value.Part.Bindings.TryGetValue(xpath, out bindings))
                return false;
            var text = value != null ? value.ToString() : string.Empty;
            var attribute = location.Value.Attribute;
            var element = location.Value.Element;
            if (attribute != null)
            {
                // The bound location is updated first, either in its attribute value or in the
                // runs of its element.
                int index = attribute.Value.IndexOf(tag, StringComparison.Ordinal);
                // Only the first occurrence of the tag in the attribute value is replaced, and
                // nothing once it is gone.
                if (index != -1)
                    attribute.Value = attribute.Value.Substring(0, index) + text + attribute.Value.Substring(index + tag.Length);
            }
            else if (element != null)
            {
                PackageHelper.ReplaceInRuns(new[] { element }, tag, text, true, buffer);
            }
            // Then every binding registered for this XPath with the same tag gets the same text.
            // Bindings with other tags on the path are left alone.
            foreach (var binding in bindings)
            {
                if (binding.Tag == tag)
                    PackageHelper.ReplaceInRuns(binding.Elements, tag, text, true, buffer);
            }
            return true;
        }

        /// <summary>
        /// Resolves the chart relative to the main part, through the embedded workbook rewriter.
        /// </summary>
        public ChartExpander ResolveChart(XElement element)
        {
            return rewriter.ResolveRelatedPart(element, MainPart.Part);
        }

        /// <summary>
        /// Only Render reads this set, where each entry is treated as a table whose grid spans need
        /// rechecking.
        /// </summary>
        public void MarkChanged(XElement element)
        {
            changedElements.Add(element);
        }

        /// <summary>
        /// Copies the image bytes into a new, uniquely named, uncompressed part and relates it from
        /// the owner part.
        /// </summary>
        public ImageRecord CreateImagePart(ImageData image, PackagePart owner)
        {
            var part = PackageHelper.CreateUniquePart(package, StringTable.jbq(44434), StringTable.jbq(36758), StringTable.jbq(38086) + image.Extension, StringTable.jbq(3750) + image.Extension, CompressionOption.NotCompressed);
            using (var stream = part.GetStream(FileMode.Create, FileAccess.Write))
                image.Content.CopyTo(stream);
            // Counted before the new relationship is added, so an owner that already has two
            // relationships of this type gets 3.
            int docPrId = Relationships.GetRelationshipsByType(owner, StringTable.jbq(5894)).Count() + 1;
            var relationshipId = Relationships.AddRelationship(owner, part.Uri.OriginalString, StringTable.jbq(5894), TargetMode.Internal, null);
            var record = new ImageRecord();
            record.RelationshipId = relationshipId;
            record.DocPrId = docPrId;
            // The file name is the part URI with a leading portion, as long as that string,
            // removed.
            record.ImageName = part.Uri.OriginalString.Substring(StringTable.jbq(44460).Length);
            // 914400 EMU make one inch, so pixels divided by dots per inch times 914400 gives EMU.
            // A 300-pixel width at 96 dpi gives 2857500. The cast to long truncates any fraction.
            record.WidthEmu = (long)(914400L * image.Width / image.HorizontalResolution);
            record.HeightEmu = (long)(914400L * image.Height / image.VerticalResolution);
            return record;
        }

        /// <summary>
        /// Same as CreateImagePart, except that AddScaledDocument writes the part and reports the
        /// width and height.
        /// </summary>
        public ImageRecord CreateImageRecord(XDocument document, PackagePart owner)
        {
            long width, height;
            var part = PackageHelper.AddScaledDocument(package, StringTable.jbq(44434), document, cancellationToken, out width, out height);
            int docPrId = Relationships.GetRelationshipsByType(owner, StringTable.jbq(5894)).Count() + 1;
            var relationshipId = Relationships.AddRelationship(owner, part.Uri.OriginalString, StringTable.jbq(5894), TargetMode.Internal, null);
            var record = new ImageRecord();
            record.RelationshipId = relationshipId;
            record.DocPrId = docPrId;
            record.ImageName = part.Uri.OriginalString.Substring(StringTable.jbq(44460).Length);
            record.WidthEmu = width;
            record.HeightEmu = height;
            return record;
        }

        /// <summary>
        /// Attaches relative to the element's parent, which is where the new markup goes.
        /// </summary>
        internal void InsertImage(PackagePart part, XElement element, ImageData image)
        {
            PackageHelper.AttachImage(package, Relationships, StringTable.jbq(44434), part, element.Parent, image);
        }

        internal void InsertXmlPart(PackagePart part, XElement element, XDocument document)
        {
            PackageHelper.AttachDocument(package, Relationships, StringTable.jbq(44434), part, element.Parent, document, ImageFactory);
        }

        /// <summary>
        /// Copies the whole body, from its first to its last child, using break-based boundaries.
        /// </summary>
        public IEnumerable<ContentBlock> BuildRepeatedBlocks(int count)
        {
            return BuildBlocks(count, true, BodyElement.FirstNode as XElement, BodyElement.LastNode as XElement, false, null);
        }

        /// <summary>
        /// Walks siblings from start toward limit and returns the last element reached before a
        /// paragraph that has a run whose first child is a break of this type, or before limit.
        /// Start itself is never tested. With P1, P2, a break paragraph and P3, a forward walk from
        /// P1 returns P2; with no break it returns the last sibling.
        /// </summary>
        internal static XElement FindBlockBoundary(XElement start, bool forward, XElement limit)
        {
            var current = start;
            var result = current;
            while (current != null && current != limit)
            {
                result = current;
                current = (forward ? current.NextNode : current.PreviousNode) as XElement;
                if (current != null && current.Name == WordXmlNames.Paragraph)
                {
                    for (var run = current.Element(WordXmlNames.Run); run != null; run = run.NextNode as XElement)
                    {
                        var child = run.FirstNode as XElement;
                        if (child != null && child.Name == WordXmlNames.Break)
                        {
                            var type = child.Attribute(WordXmlNames.BreakType);
                            if (type != null && type.Value == StringTable.jbq(15200))
                                return result;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Looks for a paragraph whose first child is paragraph properties holding section
        /// properties. Walking backward, it returns the element just after that paragraph, which is
        /// the first element of start's section. Walking forward, it returns the section paragraph
        /// itself. Returns null when it reaches limit or the end of the siblings first.
        /// </summary>
        internal static XElement FindEnclosingBlock(XElement start, bool forward, XElement limit)
        {
            var current = start;
            while (current != null && current != limit)
            {
                var candidate = current;
                // Backward mode steps before testing, so candidate is the element after the
                // paragraph tested. With A, S, B, C (S a section paragraph), starting at C returns
                // B.
                if (!forward)
                    current = current.PreviousNode as XElement;
                if (current != null && current.Name == WordXmlNames.Paragraph)
                {
                    var properties = current.FirstNode as XElement;
                    if (properties != null && properties.Name == WordXmlNames.ParagraphProperties && properties.Element(WordXmlNames.SectionProperties) != null)
                        return candidate;
                }
                if (forward)
                    current = current.NextNode as XElement;
            }
            return null;
        }

        public int NextId()
        {
            // Pre-increments, so the returned id has never been handed out before.
            return lastId = lastId + 1;
        }

        /// <summary>
        /// Scans the whole document that owns root, not just root's subtree. Ids that are missing
        /// or fail to parse are ignored.
        /// </summary>
        private static int FindMaxDocPrId(XElement root, int current)
        {
            int max = current;
            foreach (var element in root.Document.Descendants(WordXmlNames.DocProperties))
            {
                var idAttribute = element.Attribute(StringTable.jbq(1514));
                int value;
                if (idAttribute != null && int.TryParse(idAttribute.Value, out value) && value > max)
                    max = value;
            }
            return max + 1;
        }

        /// <summary>
        /// Inserts count copies of a body range right after it and returns one block per copy, plus
        /// one block per part cloned for that copy. The range comes from break boundaries, or from
        /// section boundaries when useBoundaries is false and the sections allow it. Each copy gets
        /// its own drawing ids, notes, controls, hyperlink relationships, numbering and cloned
        /// related parts.
        /// </summary>
        public List<ContentBlock> BuildBlocks(int count, bool useBoundaries, XElement first, XElement last, bool addSeparator, XElement limit)
        {
            var lastBody = BodyElement.LastNode as XElement;
            XElement start = null;
            XElement end = null;
            bool copySection = useBoundaries;
            // True when the body ends with its own section properties element rather than content.
            bool lastIsSection = lastBody.Name == WordXmlNames.SectionProperties;
            if (!useBoundaries)
            {
                // Section mode: the range starts at the first element of first's section,
                // searching back no further than limit.
                start = FindEnclosingBlock(first, false, limit);
                if (start != null)
                {
                    end = FindEnclosingBlock(last, true, null);
                    if (end == null)
                    {
                        end = FindBlockBoundary(last, true, null);
                        // When last sits in the final section, the end comes from break
                        // boundaries. Boundary mode is used for both ends unless that end is the
                        // body's last element.
                        useBoundaries = lastBody != end;
                        copySection = lastIsSection;
                    }
                }
                else
                {
                    copySection = lastIsSection;
                    useBoundaries = true;
                }
            }
            if (useBoundaries)
            {
                // Boundary mode: the walk from first stops at limit; the walk from last runs to a
                // break or the end of the body.
                start = FindBlockBoundary(first, false, limit);
                end = FindBlockBoundary(last, true, null);
            }
            // The final section properties are never copied themselves; the range stops before
            // them and no separator is added.
            bool endsWithSection = lastBody == end && lastIsSection;
            bool separate = false;
            if (endsWithSection)
                end = end.PreviousNode as XElement;
            else
                separate = addSeparator;
            var elements = PackageHelper.CollectSiblings(start, end);
            // Only boundary-mode ranges with custom parts get a repeat map. Building it appends
            // the repeating data elements to the custom parts once for all copies.
            var repeatMap = useBoundaries && customParts.Count > 0 ? BuildRepeatMap(CollectPaths(elements), count) : null;
            // The final section properties join the scope when they end the range, so their part
            // references are cloned for each copy too.
            var scope = endsWithSection ? elements.Concat(new[] { lastBody }) : elements;
            var references = (from element in scope.Descendants()
                              where element.Name == WordXmlNames.XmlName41 || element.Name == WordXmlNames.XmlName42
                              let idAttribute = element.Attribute(PackageHelper.RelationshipName)
                              where idAttribute != null
                              select new ImageRef
                              {
                                  LocalKey = element.Name.LocalName.Substring(0, 6),
                                  IdAttribute = idAttribute,
                                  IsImage = element.Name == WordXmlNames.XmlName41,
                                  ContentType = element.Name == WordXmlNames.XmlName41 ? StringTable.jbq(44518) : StringTable.jbq(44670)
                              }).ToArray();
            var blocks = new List<ContentBlock>();
            // Slot layout: separator, then section paragraph, then the range. With a separator but
            // no section copy, slot 1 stays null, and AddAfterSelf skips null content.
            var content = new object[separate ? 3 : copySection ? 2 : 1];
            var idMap = new Dictionary<string, string>(references.Length);
            for (int index = 0; index < count; index++)
            {
                if (separate)
                    content[0] = separator;
                if (copySection)
                    content[content.Length - 2] = new XElement(WordXmlNames.Paragraph, new XElement(WordXmlNames.ParagraphProperties, new XElement(lastBody)));
                content[content.Length - 1] = elements;
                // The range's elements already have a parent, so AddAfterSelf inserts copies of
                // them. Each pass appends after the previous copy, so copies appear in index
                // order.
                end.AddAfterSelf(content);
                var copies = new List<XElement>(elements.Count);
                // Moves end past the inserted separator and section paragraph, then over each
                // copied element. This leaves end on the last copy, where the next pass inserts.
                if (separate)
                    end = end.NextNode as XElement;
                if (copySection)
                    end = end.NextNode as XElement;
                for (int i = 0; i < elements.Count; i++)
                {
                    end = end.NextNode as XElement;
                    copies.Add(end);
                }
                if (repeatMap != null)
                    RenumberPaths(copies, repeatMap, index + 1);
                blocks.Add(new ContentBlock { Index = index, Elements = copies, Part = MainPart.Part });
                // When the final section properties are in scope, each pass points them at that
                // copy's clones. With count 2, the paragraph before copy 0 keeps the template's
                // ids. The paragraph before copy 1 carries copy 0's clones, and the final
                // properties end with copy 1's clones, so each copy's section uses its own parts.
                idMap.Clear();
                var newParts = ClonePartReferences(references, idMap);
                if (idMap.Count > 0)
                {
                    foreach (var copy in copies)
                        ReplaceReferenceIds(idMap, copy);
                    if (copySection)
                        ReplaceReferenceIds(idMap, lastBody);
                }
                // Numbering and id refreshes run after the relationship ids are fixed, and only on
                // this copy's elements.
                Numbering.RenumberElements(copies, true);
                RefreshIds(copies);
                foreach (var part in newParts)
                    blocks.Add(new ContentBlock { Index = index, Elements = new[] { part.Document.Root }, Part = part.Part });
            }
            return blocks;
        }

        /// <summary>
        /// Rewrites relationship ids on matching descendants that appear in the map. Ids not in the
        /// map, and the element itself, are not changed.
        /// </summary>
        private static void ReplaceReferenceIds(Dictionary<string, string> idMap, XElement element)
        {
            foreach (var item in element.Descendants())
            {
                if (item.Name == WordXmlNames.XmlName41 || item.Name == WordXmlNames.XmlName42)
                {
                    var idAttribute = item.Attribute(PackageHelper.RelationshipName);
                    string newId;
                    if (idAttribute != null && idMap.TryGetValue(idAttribute.Value, out newId))
                        idAttribute.Value = newId;
                }
            }
        }

        /// <summary>
        /// Returns null for null arguments, an unresolved path or a missing attribute. The element
        /// must have at least one ancestor, so a path that resolves to the part's root gives null.
        /// </summary>
        public PathMatch ResolvePath(string key, string xpath)
        {
            if (key == null || xpath == null)
                return null;
            var location = FindFieldLocation(key, xpath);
            if (!location.HasValue)
                return null;
            if (location.Value.Attribute == null && location.Value.Element == null)
                return null;
            var element = location.Value.Element ?? location.Value.Attribute.Parent;
            var ancestors = element.Ancestors().ToList();
            if (ancestors.Count == 0)
                return null;
            return new PathMatch
            {
                Key = key,
                XPath = xpath,
                Element = element,
                Ancestors = ancestors,
                IsAttribute = location.Value.Attribute != null
            };
        }

        /// <summary>
        /// For each store key, finds the nearest element that holds every bound match and appends
        /// count copies of it under its parent. It returns the XPath prefix and the original
        /// sibling count that RenumberPaths needs. Returns null for no matches or count below 1.
        /// </summary>
        public static Dictionary<string, RepeatInfo> BuildRepeatMap(List<PathMatch> matches, int count)
        {
            if (matches == null || matches.Count == 0 || count < 1)
                return null;
            var result = new Dictionary<string, RepeatInfo>();
            var keys = new HashSet<string>(matches.Select(it => it.Key));
            foreach (var key in keys)
            {
                var sameKey = matches.FindAll(it => it.Key == key);
                // Starts from the match with the fewest ancestors, then climbs until the element
                // is, or contains, every match of the key. Each step up removes one segment from
                // the prefix.
                var first = sameKey.OrderBy(it => it.Ancestors.Count).First();
                var element = first.Element;
                var segments = first.XPath.Split('/');
                // Split on '/' of a path with a leading slash yields an empty first segment, so
                // depth counts it. An attribute path drops its last segment.
                int depth = first.IsAttribute ? segments.Length - 1 : segments.Length;
                // Two matches ".../item[1]/name" and ".../item[1]/qty" climb from "name" to
                // "item[1]", so the prefix ends at "item[1]".
                while (element != null && !sameKey.TrueForAll(it => it.Element == element || it.Ancestors.Contains(element)))
                {
                    element = element.Parent;
                    depth--;
                }
                // No entry is made when no common element exists or when it is the root.
                if (element != null && element.Parent != null)
                {
                    var prefix = string.Join(StringTable.jbq(14782), segments.Take(depth).ToArray());
                    // Counted before the copies are appended. With one existing item and count 2,
                    // Count is 1 and items 2 and 3 are added.
                    int existing = element.Parent.Elements(element.Name).Count();
                    for (int i = 0; i < count; i++)
                        element.Parent.Add(element);
                    result[key] = new RepeatInfo { Prefix = prefix, Element = element, Count = existing };
                }
            }
            return result;
        }

        /// <summary>
        /// Gathers the data bindings in the range, including the range elements themselves, that
        /// carry both a store id and an XPath that resolves.
        /// </summary>
        private List<PathMatch> CollectPaths(List<XElement> elements)
        {
            return (from element in elements.DescendantsAndSelf(WordXmlNames.DataBinding)
                    let store = element.Attribute(WordXmlNames.StoreItemId)
                    where store != null
                    let xpath = element.Attribute(WordXmlNames.XPath)
                    where xpath != null
                    let path = ResolvePath(store.Value, xpath.Value)
                    where path != null
                    select path).ToList();
        }

        /// <summary>
        /// True when the element or any descendant is a drawing-properties, note-reference,
        /// hyperlink, chart, linked-control or bookmark element.
        /// </summary>
        internal static bool HasMergeMarkers(XElement element)
        {
            foreach (var item in element.DescendantsAndSelf())
            {
                var name = item.Name;
                if (name == WordXmlNames.DocProperties || name == WordXmlNames.XmlName49 || name == WordXmlNames.XmlName50 || name == WordXmlNames.Hyperlink
                    || name == WordXmlNames.ChartName || name == WordXmlNames.XmlName54 || name == WordXmlNames.BookmarkStart || name == WordXmlNames.BookmarkEnd)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Order matters: control ids are renewed first, then embedded parts copied, notes cloned,
        /// drawing ids renumbered (cloning the parts they reference), and hyperlink relationships
        /// duplicated.
        /// </summary>
        internal void RefreshIds(List<XElement> elements)
        {
            RenewUniqueIds(elements);
            rewriter.CopyEmbeddedParts(elements, MainPart.Part, MainPart.Part);
            CloneNotes(elements);
            lastId = RenumberDrawingIds(elements.DescendantsAndSelf(WordXmlNames.DocProperties), lastId, MainPart.Part);
            foreach (var link in elements.DescendantsAndSelf(WordXmlNames.Hyperlink))
            {
                var idAttribute = link.Attribute(PackageHelper.RelationshipName);
                // Each copied hyperlink to a recorded target gets its own relationship, and the
                // new id is recorded too. SetRenamedId can then retarget one copy without touching
                // the others.
                if (idAttribute != null && renamedIds.ContainsKey(idAttribute.Value))
                {
                    var relationship = Relationships.FindRelationship(MainPart.Part, idAttribute.Value);
                    var newId = Relationships.AddRelationship(MainPart.Part, relationship.Target, relationship.Type, relationship.TargetMode, null);
                    renamedIds[newId] = relationship.Target;
                    idAttribute.Value = newId;
                }
            }
        }

        /// <summary>
        /// Rewrites the XPaths of copied bindings so that they point at the element BuildRepeatMap
        /// appended for this copy.
        /// </summary>
        internal void RenumberPaths(List<XElement> elements, Dictionary<string, RepeatInfo> repeatMap, int offset)
        {
            // Keeps the prefix up to and including its last '[', then adds Count + offset and the
            // closing string. With Count 1, copy 0 (offset 1) points at position 2, the first
            // appended element.
            var prefixes = repeatMap.ToDictionary(
                it => it.Key,
                it => string.Concat(it.Value.Prefix.Substring(0, it.Value.Prefix.LastIndexOf('[') + 1), it.Value.Count + offset, StringTable.jbq(46)));
            foreach (var element in elements.DescendantsAndSelf(WordXmlNames.DataBinding))
            {
                var store = element.Attribute(WordXmlNames.StoreItemId);
                RepeatInfo info;
                if (store == null || !repeatMap.TryGetValue(store.Value, out info))
                    continue;
                var xpath = element.Attribute(WordXmlNames.XPath);
                if (xpath != null && xpath.Value.StartsWith(info.Prefix, StringComparison.Ordinal))
                {
                    xpath.Value = prefixes[store.Value] + xpath.Value.Substring(info.Prefix.Length);
                    var idElement = element.Parent.Element(WordXmlNames.Id);
                    if (idElement != null)
                        idElement.SetAttributeValue(WordXmlNames.Val, idElement.GetHashCode());
                }
            }
        }

        /// <summary>
        /// Each note reference in the copies gets its own copy of the note, numbered one past the
        /// current highest, and is repointed to it. References whose id matches no note stay as
        /// they are.
        /// </summary>
        private void CloneNotes(List<XElement> elements)
        {
            foreach (var reference in elements.DescendantsAndSelf(WordXmlNames.XmlName49))
            {
                var note = FindStartNote(reference);
                if (note != null)
                {
                    var copy = note.Clone(lastStartNoteId = lastStartNoteId + 1);
                    startNotes[copy.IdAttribute.Value] = copy;
                    reference.SetAttributeValue(WordXmlNames.Id, copy.Ordinal);
                }
            }
            foreach (var reference in elements.DescendantsAndSelf(WordXmlNames.XmlName50))
            {
                var note = FindEndNote(reference);
                if (note != null)
                {
                    var copy = note.Clone(lastEndNoteId = lastEndNoteId + 1);
                    endNotes[copy.IdAttribute.Value] = copy;
                    reference.SetAttributeValue(WordXmlNames.Id, copy.Ordinal);
                }
            }
        }

        /// <summary>
        /// Clones the part behind each reference for one copy of a range and records old-to-new
        /// relationship ids in idMap. The source part is looked up in parts by a fixed folder plus
        /// the target's file name. Its relationships are copied and its drawing ids continue from
        /// lastId. Each clone is added to parts so that Render saves it.
        /// </summary>
        private PartDocument[] ClonePartReferences(ImageRef[] references, Dictionary<string, string> idMap)
        {
            var result = new PartDocument[references.Length];
            for (int i = 0; i < references.Length; i++)
            {
                var reference = references[i];
                var oldId = reference.IdAttribute.Value;
                var relationship = Relationships.FindRelationship(MainPart.Part, oldId);
                var target = new Uri(StringTable.jbq(44488) + Path.GetFileName(relationship.Target), UriKind.Relative);
                var source = parts.Find(it => it.Part.Uri == target);
                var part = PackageHelper.CreateUniquePart(package, StringTable.jbq(44504), reference.LocalKey, reference.IsImage ? StringTable.jbq(44118) : StringTable.jbq(44268), StringTable.jbq(12000), CompressionOption.Normal);
                PackageHelper.SaveDocument(part, source.Document, cancellationToken);
                var newId = Relationships.AddRelationship(MainPart.Part, part.Uri.OriginalString, reference.ContentType, TargetMode.Internal, null);
                idMap[oldId] = newId;
                Relationships.CopyRelationships(source.Part, part);
                var document = new PartDocument(part);
                lastId = RenumberDrawingIds(document.Document.Descendants(WordXmlNames.DocProperties), lastId, part);
                parts.Add(document);
                result[i] = document;
            }
            return result;
        }

        /// <summary>
        /// Finds the element in the main document whose relationship points at a part with this
        /// file name, checking the first relationship type and then the second. Throws when neither
        /// type matches, and returns null when a relationship matches but no element uses its id.
        /// </summary>
        public XElement FindPartNode(PackagePart part)
        {
            var title = Path.GetFileName(part.Uri.OriginalString);
            var relation = Relationships.GetRelationshipsByType(MainPart.Part, StringTable.jbq(44518)).FirstOrDefault(it => it.Target == title);
            if (relation != null)
                return MainPart.Document.Root.Descendants(WordXmlNames.XmlName41).FirstOrDefault(it => it.Attribute(PackageHelper.RelationshipName).Value == relation.Id);
            var targetRelation = Relationships.GetRelationshipsByType(MainPart.Part, StringTable.jbq(44670)).FirstOrDefault(it => it.Target == title);
            if (targetRelation == null)
                throw new ArgumentException(StringTable.jbq(44822));
            return MainPart.Document.Root.Descendants(WordXmlNames.XmlName42).FirstOrDefault(it => it.Attribute(PackageHelper.RelationshipName).Value == targetRelation.Id);
        }

        /// <summary>
        /// Gives copied controls fresh GUID-based ids. Each source control's linked items are
        /// repointed to its new id and get new ids of their own, and references to their old ids
        /// inside them are rewritten.
        /// </summary>
        private void RenewUniqueIds(List<XElement> elements)
        {
            var linked = scratch;
            linked.Clear();
            if (hasLinkedControls)
            {
                foreach (var element in elements)
                    linked.AddRange(element.Descendants(WordXmlNames.XmlName54));
            }
            if (linked.Count > 0)
            {
                var sources = elements.SelectMany(it => it.Descendants(WordXmlNames.XmlName55)).ToList();
                foreach (var source in sources)
                {
                    var newId = StringTable.jbq(29152) + Guid.NewGuid().ToString();
                    var idAttribute = source.Attribute(StringTable.jbq(1514));
                    var oldReference = StringTable.jbq(44890) + idAttribute.Value;
                    idAttribute.Value = newId;
                    // Linked items are matched by their link attribute, which holds a prefix plus
                    // the source's old id. A matched item is removed from the pending list, so it
                    // is relinked only once.
                    var matching = (from item in linked
                                    let link = item.Attribute(StringTable.jbq(986))
                                    where link != null && link.Value == oldReference
                                    select item).ToList();
                    foreach (var item in matching)
                    {
                        var itemId = item.Attribute(StringTable.jbq(1514));
                        var itemNewId = StringTable.jbq(29152) + Guid.NewGuid().ToString();
                        var oldValue = StringTable.jbq(44890) + itemId.Value;
                        var newValue = StringTable.jbq(44890) + itemNewId;
                        itemId.Value = itemNewId;
                        item.Attribute(StringTable.jbq(986)).Value = StringTable.jbq(44890) + newId;
                        linked.Remove(item);
                        foreach (var child in item.Descendants())
                        {
                            var reference = child.Attribute(StringTable.jbq(1238));
                            if (reference != null && reference.Value.Contains(oldValue))
                                reference.Value = reference.Value.Replace(oldValue, newValue);
                        }
                    }
                }
            }
            if (hasOtherControls)
            {
                foreach (var element in elements)
                {
                    foreach (var control in element.Descendants(WordXmlNames.XmlName57))
                    {
                        var idAttribute = control.Attribute(StringTable.jbq(1514));
                        if (idAttribute != null)
                            idAttribute.Value = StringTable.jbq(44896) + Guid.NewGuid().ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the highest id when the elements, in document order, carry ids 0,1,2,… exactly.
        /// Ids 0,1,2 give 2. Ids 0,2, a missing or unparsable id, or no elements at all give -1.
        /// </summary>
        private static int GetSequentialIdMax(XElement root, XName name)
        {
            int max = -1;
            foreach (var element in root.Descendants(name))
            {
                var idAttribute = element.Attribute(WordXmlNames.Id);
                if (idAttribute == null)
                    return -1;
                int value;
                if (!int.TryParse(idAttribute.Value, out value) || value != max + 1)
                    return -1;
                max = value;
            }
            return max;
        }

        /// <summary>
        /// Gives bookmarks consistent ids after copying.
        /// </summary>
        private static void RenumberBookmarks(XElement body, int startMax, int endMax)
        {
            var starts = body.Descendants(WordXmlNames.BookmarkStart).ToList();
            var ends = body.Descendants(WordXmlNames.BookmarkEnd).ToList();
            // Counts matching the sequential maxima mean no bookmark was added since load, so
            // nothing changes.
            if (startMax + 1 == starts.Count && endMax + 1 == ends.Count)
                return;
            int count = Math.Max(starts.Count, ends.Count);
            // When both kinds were sequential on load, ids are reassigned by position, and the
            // i-th start and the i-th end share id i.
            if (startMax != -1 && endMax != -1)
            {
                for (int i = 0; i < count; i++)
                {
                    var id = i.ToString();
                    if (starts.Count > i)
                        starts[i].Attribute(WordXmlNames.Id).Value = id;
                    if (ends.Count > i)
                        ends[i].Attribute(WordXmlNames.Id).Value = id;
                }
                return;
            }
            var mapping = new Dictionary<int, BookmarkSpan>();
            BookmarkSpan.Process(mapping, starts, true);
            BookmarkSpan.Process(mapping, ends, false);
            // Otherwise bookmarks are grouped by their current id. Nothing changes when there are
            // no id-less bookmarks and each id has exactly one start and one end.
            if (!mapping.ContainsKey(-1) && mapping.Values.All(it => it.Starts.Count == 1 && it.Ends.Count == 1))
                return;
            int next = 0;
            // Hands out consecutive ids group by group. The k-th start and the k-th end of a group
            // share one id, so a copied group with two starts and two ends takes two ids.
            foreach (var span in mapping.Values)
            {
                int total = Math.Max(span.Starts.Count, span.Ends.Count);
                for (int i = 0; i < total; i++)
                {
                    var id = next.ToString();
                    next++;
                    if (span.Starts.Count > i)
                        span.Starts[i].Value = id;
                    if (span.Ends.Count > i)
                        span.Ends[i].Value = id;
                }
            }
        }

        /// <summary>
        /// Gives each drawing-properties element the next id after current, and returns the last id
        /// used. Every part referenced under the same parent is cloned into a new part with new
        /// inner ids and a new relationship id, so copies do not share it. References without the
        /// attribute, or whose relationship is missing, are skipped.
        /// </summary>
        private int RenumberDrawingIds(IEnumerable<XElement> elements, int current, PackagePart owner)
        {
            foreach (var element in elements)
            {
                element.SetAttributeValue(StringTable.jbq(1514), current = current + 1);
                foreach (var reference in element.Parent.Descendants(WordXmlNames.XmlName60))
                {
                    var idAttribute = reference.Attribute(XName.Get(StringTable.jbq(44910), StringTable.jbq(33962)));
                    if (idAttribute == null)
                        continue;
                    var relationship = Relationships.FindRelationship(owner, idAttribute.Value);
                    if (relationship == null)
                        continue;
                    var uri = PackageHelper.ResolveRelative(owner.Uri, relationship.GetTargetUri());
                    var source = package.GetPart(uri);
                    var document = PackageHelper.LoadDocument(source);
                    // The new relationship id is a prefix followed by a 20-character slice of a
                    // fresh GUID, with one substring removed.
                    var newId = StringTable.jbq(11822) + Guid.NewGuid().ToString().Substring(2, 20).Replace(StringTable.jbq(11828), string.Empty);
                    var copy = PackageHelper.CreateUniquePart(package, StringTable.jbq(44918), StringTable.jbq(44950), source.ContentType, StringTable.jbq(12000), CompressionOption.Normal);
                    foreach (var item in document.Descendants(WordXmlNames.XmlName61))
                        item.SetAttributeValue(StringTable.jbq(44970), StringTable.jbq(14292) + Guid.NewGuid().ToString().ToUpperInvariant() + StringTable.jbq(60));
                    PackageHelper.SaveDocument(copy, document, cancellationToken);
                    Relationships.AddRelationship(owner, copy.Uri.OriginalString, relationship.Type, relationship.TargetMode, newId);
                    idAttribute.SetValue(newId);
                }
            }
            return current;
        }

        /// <summary>
        /// Recomputes each cell's grid span from the table grid's column widths. Rows are handled
        /// on their own, and a row stops at the first cell without a parseable width.
        /// </summary>
        private void FixGridSpans(XElement table)
        {
            var grid = table.Element(WordXmlNames.Grid);
            if (grid == null)
                return;
            var widths = grid.Elements()
                .Select(it => decimal.Parse(it.Attribute(WordXmlNames.Width).Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture))
                .ToArray();
            foreach (var row in table.Elements(WordXmlNames.Row))
            {
                int column = 0;
                foreach (var cell in row.Elements(WordXmlNames.Cell))
                {
                    var properties = cell.Element(WordXmlNames.CellProperties);
                    var width = properties != null ? properties.Element(WordXmlNames.CellWidth) : null;
                    var widthValue = width != null ? width.Attribute(WordXmlNames.Width) : null;
                    decimal remaining;
                    if (widthValue == null || !decimal.TryParse(widthValue.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out remaining))
                        break;
                    int startColumn = column;
                    // Consumes grid columns until the cell width is used up, and any overshoot
                    // counts as a whole column. With widths 1000, 2000 and 1500, a 3000-wide cell
                    // at column 0 spans 2, and a 2500-wide cell also spans 2.
                    while (column < widths.Length && remaining > 0)
                    {
                        remaining = remaining - widths[column];
                        column++;
                    }
                    int span = column - startColumn;
                    var gridSpan = properties.Element(WordXmlNames.GridSpan);
                    // A span element is added after the width only when needed, removed when the
                    // span is 1, and otherwise corrected when it differs.
                    if (gridSpan == null)
                    {
                        if (span > 1)
                            width.AddAfterSelf(new XElement(WordXmlNames.GridSpan, new XAttribute(WordXmlNames.Val, span)));
                    }
                    else if (span == 1)
                    {
                        gridSpan.Remove();
                    }
                    else
                    {
                        var spanValue = gridSpan.Attribute(WordXmlNames.Val);
                        if (spanValue == null || PackageHelper.ParseDigits(spanValue.Value) != span)
                            gridSpan.SetAttributeValue(WordXmlNames.Val, span);
                    }
                }
            }
        }

        /// <summary>
        /// Inserts a paragraph holding the text as the first child of the body, ahead of all
        /// existing content.
        /// </summary>
        private static void AddNotice(XElement body, string text)
        {
            var ns = StringTable.jbq(578);
            body.AddFirst(new XElement(XName.Get(StringTable.jbq(874), ns),
                new XElement(XName.Get(StringTable.jbq(572), ns),
                    new XElement(XName.Get(StringTable.jbq(14426), ns),
                        new XElement(XName.Get(StringTable.jbq(29198), ns)),
                        new XElement(XName.Get(StringTable.jbq(44988), ns),
                            new XAttribute(XName.Get(StringTable.jbq(1270), ns), StringTable.jbq(45002)))),
                    new XElement(XName.Get(StringTable.jbq(702), ns), text))));
        }

        /// <summary>
        /// Must run after all edits. Spans and bookmarks are fixed and the notice added before
        /// anything is saved, so those changes are written. With no loaded parts, nothing at all is
        /// saved.
        /// </summary>
        public void Render(string notice)
        {
            if (parts.Count == 0)
                return;
            foreach (var table in changedElements)
                FixGridSpans(table);
            rewriter.FlushAllParts();
            if (BodyElement != null)
            {
                RenumberBookmarks(BodyElement, startBookmarkMax, endBookmarkMax);
                if (!string.IsNullOrEmpty(notice))
                    AddNotice(BodyElement, notice);
            }
            // Relationships are saved before the part XML. After the main parts, every custom XML
            // part is saved, bound or not.
            Relationships.SaveAll();
            foreach (var part in parts)
                PackageHelper.SaveDocument(part.Part, part.Document, cancellationToken);
            foreach (var entry in customParts.Values)
                PackageHelper.SaveDocument(entry.Part.Part, entry.Part.Document, cancellationToken);
            // A notes part is saved only when at least one note was indexed or cloned from it.
            if (startNotesPart != null && startNotes.Count > 0)
                PackageHelper.SaveDocument(startNotesPart.Part, startNotesPart.Document, cancellationToken);
            if (endNotesPart != null && endNotes.Count > 0)
                PackageHelper.SaveDocument(endNotesPart.Part, endNotesPart.Document, cancellationToken);
        }
    }
}
