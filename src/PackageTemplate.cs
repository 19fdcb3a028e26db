/*
 * Loads an Open Packaging Conventions package as an editable template. It finds the main part and
 * walks its page list to collect the page parts in order, along with each page's optional linked
 * part and its hyperlink relationships. It also reads alias replacements from one qualifying data
 * part. Callers then duplicate or remove page blocks, retarget or re-id hyperlinks, attach images
 * and mark tables, with relationship lookups and edits going through the shared RelationshipCache.
 * RemovePages and DuplicatePages update the page list elements, _contentParts and partCounts
 * together. Save comes last: it applies table merges, may append a notice page, then writes the
 * main part, relationships, pages and linked parts.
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
using ELVIVEX.Templater;

namespace Templating
{
    internal sealed partial class PackageTemplate
    {
        /// <summary>
        /// The package being edited; parts are created, read and deleted in it directly.
        /// </summary>
        private readonly Package _document;

        private readonly Func<object, string, string[], object>[] _transformations;
        private readonly Regex _contentRegex;
        private readonly CancellationToken _cancellationToken;

        private readonly Func<XDocument, ImageInfo> _imageInfoSource;

        /// <summary>
        /// Relationship cache shared with the embedded workbook rewriter and the image helpers;
        /// Save writes its changes out through SaveAll.
        /// </summary>
        internal readonly RelationshipCache store;

        private readonly PartDocument _mainDocumentPart;
        /// <summary>
        /// Page parts in page-list order; RemovePages and DuplicatePages rely on index i here
        /// naming the same page as the i-th child of _pageList.
        /// </summary>
        private readonly List<PartDocument> _contentParts;
        /// <summary>
        /// Maps a page part to its linked part; the constructor keeps only the first relationship
        /// of type entry 29552 per page.
        /// </summary>
        private readonly Dictionary<PackagePart, PartDocument> _linkedParts;
        /// <summary>
        /// Page list element of the main part; when it is null no pages are collected and
        /// partCounts stays empty.
        /// </summary>
        private readonly XElement _pageList;
        /// <summary>
        /// Reused buffer passed to EscapeUri.
        /// </summary>
        private readonly StringBuilder _scratch;
        /// <summary>
        /// Highest page id read from the page list. DuplicatePages increments it before each new
        /// page, so if ids 2, 5 and 3 exist the next copy gets id 6.
        /// </summary>
        private int _maxPageId;

        /// <summary>
        /// Alias pairs read from the data part in the constructor, or TagHelper.EmptyReplacements
        /// when no part qualifies.
        /// </summary>
        internal readonly KeyValuePair<string, string>[] replacements;

        internal readonly Dictionary<string, TemplateTag[]> tables;

        /// <summary>
        /// Per page part, hyperlink relationship id to target; holds only ids whose target passed
        /// the filter in CollectHyperlinks, plus ids added by SetRelationshipTarget and
        /// RewriteLinks.
        /// </summary>
        private readonly Dictionary<PackagePart, Dictionary<string, string>> _addedHyperlinks;

        private readonly EmbeddedWorkbookRewriter _rewriter;

        // The content types of the main parts that the constructor looks for (entries 34100 and 34268).
        private static readonly HashSet<string> _contentTypes = new HashSet<string> { StringTable.Get(34100), StringTable.Get(34268) };

        /// <summary>
        /// Tables registered through MarkProtected; Save runs MergeCells on each before anything is
        /// written.
        /// </summary>
        private readonly HashSet<XElement> _markedElements;

        internal Uri RootPartUri => _mainDocumentPart.Part.Uri;

        /// <summary>
        /// Sequential position of every page part and linked part, rebuilt by RenumberParts after
        /// each structural change.
        /// </summary>
        internal readonly Dictionary<PackagePart, int> partCounts;

        private Uri _customXmlDataPartUri;

        /// <summary>
        /// URI of the data part whose aliases filled replacements; stays null when no part
        /// qualifies.
        /// </summary>
        internal Uri CurrentUri
        {
            get { return _customXmlDataPartUri; }
            private set { _customXmlDataPartUri = value; }
        }

        public IEnumerable<PartDocument> Pages => _contentParts;

        /// <summary>
        /// Builds the page model in one pass. The main part is the first part of content type entry
        /// 34100, else of entry 34268, else the part at the fixed URI entry 29506. Package.GetPart
        /// throws when that fixed part is absent. Page elements without a relationship attribute,
        /// or whose target part doesn't exist, are skipped.
        /// </summary>
        public PackageTemplate(
            Package document,
            Func<object, string, string[], object>[] transformations,
            Regex contentRegex,
            CancellationToken cancellationToken,
            int x, int y,
            Func<XDocument, ImageInfo> loadImage)
        {
            _contentParts = new List<PartDocument>();
            _linkedParts = new Dictionary<PackagePart, PartDocument>();
            _scratch = new StringBuilder(4096);
            tables = new Dictionary<string, TemplateTag[]>();
            _addedHyperlinks = new Dictionary<PackagePart, Dictionary<string, string>>();

            _markedElements = new HashSet<XElement>();
            partCounts = new Dictionary<PackagePart, int>();

            _document = document;
            _transformations = transformations;
            _contentRegex = contentRegex;
            _cancellationToken = cancellationToken;
            _imageInfoSource = loadImage;

            store = new RelationshipCache(cancellationToken);

            // Page and linked targets are looked up in this list first, so a part already wrapped
            // here is reused before a new PartDocument is made for it.
            var allContentParts = _document.GetParts()
                .Where(p => _contentTypes.Contains(p.ContentType))
                .Select(p => new PartDocument(p))
                .ToList();

            _rewriter = new EmbeddedWorkbookRewriter(StringTable.Get(29496), _document, store, _transformations, _contentRegex, cancellationToken, x, y, null);

            var mainDoc = allContentParts.Find(it => it.Part.ContentType == StringTable.Get(34100));
            if (mainDoc == null)
            {
                mainDoc = allContentParts.Find(it => it.Part.ContentType == StringTable.Get(34268))
                    ?? new PartDocument(_document.GetPart(new Uri(StringTable.Get(29506))));
            }

            _mainDocumentPart = mainDoc;
            _pageList = _mainDocumentPart.Document.Root.Element(XmlNames2.PageListName);
            if (_pageList != null)
            {
                foreach (var page in _pageList.Elements(XmlNames2.PageName))
                {
                    var relationshipId = page.Attribute(PackageHelper.RelationshipName);
                    if (relationshipId == null)
                        continue;
                    var idAttribute = page.Attribute(StringTable.Get(1514));
                    // A missing id counts as 0; a non-numeric id makes int.Parse throw
                    // FormatException.
                    var id = idAttribute != null
                        ? int.Parse(idAttribute.Value)
                        : 0;

                    if (id > _maxPageId)
                        _maxPageId = id;

                    var relationship = store.FindRelationship(_mainDocumentPart.Part, relationshipId.Value);
                    // Relationship targets are relative to their source part, so they are resolved
                    // against the main part's URI.
                    var targetUri = PackageHelper.ResolveRelative(_mainDocumentPart.Part.Uri, relationship.GetTargetUri());

                    var pagePart = allContentParts.Find(it => it.Part.Uri == targetUri);
                    // A target not of a main content type is wrapped here if it exists; a dangling
                    // target leaves pagePart null and the page is skipped.
                    if (pagePart == null && _document.PartExists(targetUri))
                    {
                        var part = _document.GetPart(targetUri);
                        if (part != null)
                            pagePart = new PartDocument(part);
                    }

                    if (pagePart == null)
                        continue;

                    _contentParts.Add(pagePart);

                    relationship = store.GetRelationshipsByType(pagePart.Part, StringTable.Get(29552)).FirstOrDefault();
                    if (relationship != null)
                    {
                        // The linked target is relative to the page part, not to the main part.
                        targetUri = PackageHelper.ResolveRelative(pagePart.Part.Uri, relationship.GetTargetUri());
                        var linked = allContentParts.Find(it => it.Part.Uri == targetUri);
                        if (linked == null && _document.PartExists(targetUri))
                        {
                            var part = _document.GetPart(targetUri);
                            if (part != null)
                                linked = new PartDocument(part);
                        }
                        if (linked != null)
                            _linkedParts[pagePart.Part] = linked;
                    }
                    CollectHyperlinks(pagePart.Part);
                }
                // Numbers are assigned only when the page list element exists; otherwise partCounts
                // stays empty.
                RenumberParts();
            }

            // A data part must have content type entry 29712 and a relationship of type entry
            // 29746 to a properties part whose root carries AuxiliaryName, and its own root must
            // be EmptyRootName. Each match overwrites macros and CurrentUri, so the last match in
            // GetParts order wins.
            var macros = TagHelper.EmptyReplacements;
            foreach (var part in _document.GetParts())
            {
                if (part.ContentType != StringTable.Get(29712))
                    continue;
                var propertiesRelationship = store.GetRelationshipsByType(part, StringTable.Get(29746)).FirstOrDefault();
                if (propertiesRelationship == null)
                    continue;
                var propertiesPart = _document.GetPart(PackageHelper.ResolveRelative(part.Uri, propertiesRelationship.GetTargetUri()));
                if (propertiesPart == null)
                    continue;
                var properties = PackageHelper.LoadDocument(propertiesPart);
                if (properties.Root.Attribute(PackageHelper.AuxiliaryName) == null)
                    continue;
                var dataPart = new PartDocument(part);
                if (dataPart.Document.Root.Name == PackageHelper.EmptyRootName)
                {
                    macros = PackageHelper.ReadAliases(dataPart.Document);
                    CurrentUri = dataPart.Part.Uri;
                }
            }
            replacements = macros;
        }

        /// <summary>
        /// Numbers pages and linked parts in list order, each linked part right after its page.
        /// Example: pages A (linked A2) and B give A=0, A2=1, B=2.
        /// </summary>
        private void RenumberParts()
        {
            partCounts.Clear();
            foreach (var page in _contentParts)
            {
                // Count is read before the entry is added, so the first page gets 0.
                partCounts[page.Part] = partCounts.Count;
                PartDocument linked;
                if (_linkedParts.TryGetValue(page.Part, out linked))
                    partCounts[linked.Part] = partCounts.Count;
            }
        }

        /// <summary>
        /// Records the hyperlink relationships of a part whose target contains one of nine
        /// string-table entries. Other targets stay in the package but are invisible to
        /// GetRelationshipTarget and RewriteLinks. A part with no relationships of type entry 19114
        /// gets no entry at all.
        /// </summary>
        private void CollectHyperlinks(PackagePart part)
        {
            var relationships = store.GetRelationshipsByType(part, StringTable.Get(19114)).ToList();
            if (relationships.Count == 0)
                return;

            var hyperlinks = new Dictionary<string, string>();
            foreach (var relationship in relationships)
            {
                var target = relationship.Target;
                if (target.Contains(StringTable.Get(29914))
                    || target.Contains(StringTable.Get(29930))
                    || target.Contains(StringTable.Get(29946))
                    || target.Contains(StringTable.Get(29962))
                    || target.Contains(StringTable.Get(29978))
                    || target.Contains(StringTable.Get(29994))
                    || target.Contains(StringTable.Get(0))
                    || target.Contains(StringTable.Get(8))
                    || target.Contains(StringTable.Get(16)))
                {
                    hyperlinks.Add(relationship.Id, target);
                }
            }
            // Replaces any earlier map for the part; an empty map is still stored when
            // relationships exist but none match.
            _addedHyperlinks[part] = hyperlinks;
        }

        /// <summary>
        /// Returns null both when the part has no recorded hyperlinks and when this id isn't among
        /// them.
        /// </summary>
        public string GetRelationshipTarget(string relation, PackagePart part)
        {
            Dictionary<string, string> hyperlinks;
            if (!_addedHyperlinks.TryGetValue(part, out hyperlinks))
                return null;
            string target;
            hyperlinks.TryGetValue(relation, out target);
            return target;
        }

        /// <summary>
        /// Creates the part's map on first use, then stores the escaped target both in the map and
        /// in the cached relationship, so a later GetRelationshipTarget returns exactly what was
        /// written.
        /// </summary>
        public void SetRelationshipTarget(string relation, PackagePart part, string uriValue)
        {
            Dictionary<string, string> hyperlinks;
            if (!_addedHyperlinks.TryGetValue(part, out hyperlinks))
                _addedHyperlinks[part] = hyperlinks = new Dictionary<string, string>();
            var target = PackageHelper.EscapeUri(uriValue, _scratch);
            hyperlinks[relation] = target;
            store.FindRelationship(part, relation);
            store.SetRelationshipTarget(part, relation, target);
        }

        public PartDocument GetLinkedPart(PackagePart part)
        {
            PartDocument result;
            _linkedParts.TryGetValue(part, out result);
            return result;
        }

        /// <summary>
        /// Delegates to the embedded workbook rewriter, which owns the embedded parts of the pages.
        /// </summary>
        public ChartExpander BuildPageRef(XElement element, PackagePart part)
        {
            return _rewriter.ResolveRelatedPart(element, part);
        }

        public void MarkProtected(XElement xElement)
        {
            _markedElements.Add(xElement);
        }

        /// <summary>
        /// Attaches the image under the grandparent of element, using the relationship type entry
        /// 30010.
        /// </summary>
        internal void InsertImage(
            PackagePart part,
            XElement element,
            ImageInfo imageInfo)
        {
            PackageHelper.AttachImage(
                _document,
                store,
                StringTable.Get(30010),
                part,
                element.Parent.Parent,
                imageInfo);
        }

        /// <summary>
        /// Like InsertImage, but takes an XML document and hands over the image-info loader from
        /// the constructor so AttachDocument can derive the ImageInfo itself.
        /// </summary>
        internal void InsertImageDocument(
            PackagePart part,
            XElement element,
            XDocument document)
        {
            PackageHelper.AttachDocument(
                _document,
                store,
                StringTable.Get(30010),
                part,
                element.Parent.Parent,
                document,
                _imageInfoSource);
        }

        /// <summary>
        /// Deletes every content part from the position of pages[0] through that of the last
        /// element of pages, including any in between that the list doesn't name. Their page
        /// elements, main-part relationships and linked parts go too. Returns every deleted part.
        /// pages must be non-empty.
        /// </summary>
        public HashSet<PackagePart> RemovePages(
            List<PartDocument> pages)
        {
            var affectedParts = new HashSet<PackagePart>();
            var idx = _contentParts.IndexOf(pages[0]);
            var lastIdx = _contentParts.IndexOf(pages[pages.Count - 1]);

            // Snapshot taken before the loop, so index i keeps pointing at the right element while
            // earlier ones are removed.
            var elements = _pageList.Elements().ToList();
            for (var i = idx; i <= lastIdx; i++)
            {
                var page = _contentParts[i];

                // This relies on the page list's child elements lining up one to one with the content
                // parts list, so index i names the same page in both.
                var pageElement = elements[i];
                affectedParts.Add(page.Part);

                store.ForgetPart(page.Part);
                _document.DeletePart(page.Part.Uri);

                var rAttribute = pageElement.Attribute(PackageHelper.RelationshipName);
                // The main part's relationship is dropped together with the page element, so
                // neither refers to the deleted part.
                if (rAttribute != null)
                    store.RemoveRelationship(_mainDocumentPart.Part, rAttribute.Value);

                pageElement.Remove();

                PartDocument linked;
                if (_linkedParts.TryGetValue(page.Part, out linked))
                {
                    // The linked part is deleted with its page and reported in the returned set.
                    _document.DeletePart(linked.Part.Uri);
                    _linkedParts.Remove(page.Part);
                    affectedParts.Add(linked.Part);
                }
            }
            // Removed only after the loop, because the loop reads _contentParts[i] and removing
            // inside it would shift those indices.
            _contentParts.RemoveRange(idx, lastIdx - idx + 1);
            RenumberParts();
            return affectedParts;
        }

        /// <summary>
        /// Appends count copies of the contiguous block pages right after its last page. Each copy
        /// gets a new part, a new id and main-part relationship, and its own linked part and
        /// related parts. Returns one entry list per copy, holding each page copy (Primary)
        /// followed by its linked copy (Secondary) when present.
        /// </summary>
        public List<List<PartEntry>> DuplicatePages(
            int count,
            List<PartDocument> pages)
        {
            var clonedParts = new List<List<PartEntry>>(count);

            var lastPage = pages[pages.Count - 1];
            var index = _contentParts.IndexOf(lastPage);
            // Index in _contentParts after which the next block of copies is inserted.
            var previousElement = index;
            // The page-list element of the last page; relies on page elements lining up with
            // _contentParts.
            var el = _pageList.Elements().Skip(index).First();

            for (var n = 0; n < count; n++)
            {
                var cloneResult = new List<PartEntry>(pages.Count);

                foreach (var page in pages)
                {
                    _maxPageId++;
                    var pageId = _maxPageId.ToString();

                    var newPart = PackageHelper.CreateUniquePart(
                        _document,
                        StringTable.Get(30034),
                        StringTable.Get(14412),
                        StringTable.Get(30060),
                        StringTable.Get(12000),
                        CompressionOption.Normal);
                    // The original page's in-memory document is written into the new part, so the
                    // copy carries any edits made to it so far.
                    PackageHelper.SaveDocument(newPart, page.Document, _cancellationToken);

                    // Copied relationships keep the relationship ids in the copied XML resolvable
                    // in the new part.
                    store.CopyRelationships(page.Part, newPart);

                    var copy = new PartDocument(newPart);
                    cloneResult.Add(new PartEntry(copy, XmlSettingsReader.SettingsLevel.Primary));

                    // el already has a parent, so AddAfterSelf inserts a clone of it. el then
                    // moves to the clone, whose id and relationship attributes are replaced, which
                    // keeps the copies in order after the block.
                    el.AddAfterSelf(el);
                    el = el.NextNode as XElement;
                    el.SetAttributeValue(StringTable.Get(1514), pageId);

                    // The new page gets its own relationship from the main part (type entry
                    // 30204), and its id goes on the new page element.
                    var rAttribute = store.AddRelationship(
                        _mainDocumentPart.Part,
                        newPart.Uri.ToString(),
                        StringTable.Get(30204),
                        TargetMode.Internal,
                        null);
                    el.SetAttributeValue(PackageHelper.RelationshipName, rAttribute);

                    var linked = GetLinkedPart(page.Part);
                    if (linked != null)
                    {
                        // This first call copies the embedded parts of the page copy; the call
                        // after this block handles the linked copy.
                        _rewriter.CopyEmbeddedParts(new List<XElement> { copy.Document.Root }, page.Part, copy.Part);
                        var linkedPart = PackageHelper.CreateUniquePart(
                            _document,
                            StringTable.Get(30354),
                            StringTable.Get(30390),
                            StringTable.Get(30414),
                            StringTable.Get(12000),
                            CompressionOption.Normal);
                        PackageHelper.SaveDocument(linkedPart, linked.Document, _cancellationToken);

                        store.CopyRelationships(linked.Part, linkedPart);

                        copy = new PartDocument(linkedPart);
                        cloneResult.Add(new PartEntry(copy, XmlSettingsReader.SettingsLevel.Secondary));

                        var toLinked = store.GetRelationshipsByType(newPart, StringTable.Get(29552)).ToList();
                        // The copied relationships must hold exactly one link to a linked part;
                        // otherwise the count is appended to the message of the
                        // InvalidDataException.
                        if (toLinked.Count != 1)
                            throw new InvalidDataException(StringTable.Get(30568) + toLinked.Count);
                        // Points the new page at the new linked part instead of the original's.
                        store.SetRelationshipTarget(newPart, toLinked[0].Id, linkedPart.Uri.ToString());

                        // The linked copy must link back to exactly one page, which is retargeted
                        // to the new page.
                        var toPage = store.GetRelationshipsByType(linkedPart, StringTable.Get(30204)).ToList();
                        if (toPage.Count != 1)
                            throw new InvalidDataException(StringTable.Get(30662) + toPage.Count);
                        store.SetRelationshipTarget(linkedPart, toPage[0].Id, newPart.Uri.ToString());

                        // Registered so GetLinkedPart and Save see the linked copy.
                        _linkedParts[newPart] = copy;
                    }
                    // When there is a linked part, copy now holds the linked copy, whose embedded
                    // parts are found through the linked part; the page copy's were copied above.
                    _rewriter.CopyEmbeddedParts(new List<XElement> { copy.Document.Root }, linked != null ? linked.Part : page.Part, copy.Part);

                    // Gives the new page its own copies of the parts behind these five
                    // relationship types instead of sharing the original's.
                    CopyRelatedParts(newPart, StringTable.Get(30756));
                    CopyRelatedParts(newPart, StringTable.Get(30918));
                    CopyRelatedParts(newPart, StringTable.Get(31086));
                    CopyRelatedParts(newPart, StringTable.Get(31252));
                    CopyRelatedParts(newPart, StringTable.Get(31418));

                    // The copy gets a hyperlink map only if the original had one; the copied
                    // relationships keep the same ids.
                    if (_addedHyperlinks.ContainsKey(page.Part))
                    {
                        CollectHyperlinks(newPart);
                    }
                }

                // Only page copies enter _contentParts; linked copies are reached through
                // _linkedParts.
                var addedPages = cloneResult
                    .Where(e => e.Kind == XmlSettingsReader.SettingsLevel.Primary)
                    .Select(e => e.Part)
                    .ToList();
                // Example: block at indices 1 to 2 and count 2; the first copy goes in at 3 and 4,
                // the second at 5 and 6, matching the order of the cloned page elements.
                _contentParts.InsertRange(previousElement + 1, addedPages);
                previousElement += addedPages.Count;
                clonedParts.Add(cloneResult);
            }
            RenumberParts();
            return clonedParts;
        }

        /// <summary>
        /// Duplicates each part that content reaches by a relationship of this type and retargets
        /// the relationship to the duplicate. Example: source "/a/b/c.bin" gives folder "/a/b",
        /// base name "c" and extension ".bin", and the new part is created there with the same
        /// content type.
        /// </summary>
        private void CopyRelatedParts(
            PackagePart content,
            string relationshipType)
        {
            foreach (var relationship in store.GetRelationshipsByType(content, relationshipType))
            {
                var source = _document.GetPart(PackageHelper.ResolveRelative(content.Uri, relationship.GetTargetUri()));
                var sourceUri = source.Uri.ToString();
                var extension = Path.GetExtension(sourceUri);
                var fileName = Path.GetFileName(sourceUri);
                var target = PackageHelper.CreateUniquePart(
                    _document,
                    sourceUri.Substring(0, sourceUri.Length - fileName.Length - 1),
                    fileName.Substring(0, fileName.Length - extension.Length),
                    source.ContentType,
                    extension,
                    CompressionOption.Normal);
                using (var output = target.GetStream(FileMode.Create, FileAccess.Write))
                using (var input = source.GetStream(FileMode.Open, FileAccess.Read))
                {
                    input.CopyTo(output);
                }
                store.SetRelationshipTarget(content, relationship.Id, target.Uri.ToString());
            }
        }

        /// <summary>
        /// For the hyperlink elements among elements and their descendants whose id is recorded for
        /// part, adds a new external relationship to the same target and switches the element to
        /// it. Elements sharing an old id within one call share one new id; each call creates fresh
        /// ids. Unrecorded ids are left alone.
        /// </summary>
        public void RewriteLinks(PackagePart part, List<XElement> elements)
        {
            Dictionary<string, string> hyperlinks;
            if (!_addedHyperlinks.TryGetValue(part, out hyperlinks))
                return;

            var renamed = new Dictionary<string, string>();
            foreach (var element in elements.DescendantsAndSelf(XmlNames2.HyperlinkName))
            {
                var attribute = element.Attribute(PackageHelper.RelationshipName);
                string target;
                if (attribute != null && hyperlinks.TryGetValue(attribute.Value, out target))
                {
                    string newId;
                    if (!renamed.TryGetValue(attribute.Value, out newId))
                    {
                        newId = store.AddRelationship(part, target, StringTable.Get(19114), TargetMode.External, null);
                        renamed.Add(attribute.Value, newId);
                        // The new id is recorded too, so GetRelationshipTarget and later
                        // RewriteLinks calls find it.
                        hyperlinks.Add(newId, target);
                    }
                    attribute.Value = newId;
                }
            }
        }

        private static object GetCell(Array cells, int row, int column) => cells.GetValue(row, column);

        private static void SetCell(Array cells, int row, int column, object value) => cells.SetValue(value, row, column);

        /// <summary>
        /// Converts per-cell merge markers (value entry 13682) in a table into span attributes on
        /// the cell where each run starts. The grid's column count sets the matrix width. Short
        /// rows are padded, and a row with more cells than columns stops the method.
        /// </summary>
        private void MergeCells(XElement table)
        {
            var columns = table.Element(XmlNames2.GridName);
            if (columns == null)
                return;

            var columnCount = columns.Elements().Count();
            var rows = table.Elements(XmlNames2.RowName).ToList();
            var cells = new XElement[rows.Count, columnCount];
            for (var row = 0; row < rows.Count; row++)
            {
                var rowCells = rows[row].Elements(XmlNames2.CellName).ToList();
                // The method stops here; earlier rows keep any padding already added.
                if (rowCells.Count > columnCount)
                    return;
                if (rowCells.Count < columnCount)
                {
                    var last = rowCells[rowCells.Count - 1];
                    var missing = columnCount - rowCells.Count;
                    for (var i = 0; i < missing; i++)
                    {
                        // Because last has a parent, AddAfterSelf inserts a clone of it, so a
                        // short row is padded with copies of its last cell.
                        last.AddAfterSelf(last);
                        last = last.NextNode as XElement;
                        rowCells.Add(last);
                    }
                }
                for (var column = 0; column < rowCells.Count; column++)
                    SetCell(cells, row, column, rowCells[column]);
            }

            // Open vertical span start for each column, carried across rows; columnSpanStart is
            // reset for each row.
            var rowSpanStarts = new int?[columnCount];
            for (var row = 0; row < rows.Count; row++)
            {
                int? columnSpanStart = null;
                for (var column = 0; column < columnCount; column++)
                {
                    var rowSpanStart = rowSpanStarts[column];
                    var cell = (XElement)GetCell(cells, row, column);
                    var horizontal = cell.Attribute(XmlNames2.HorizontalMergeName);
                    var vertical = cell.Attribute(XmlNames2.VerticalMergeName);

                    // Example: in one row c0 is plain and c1 and c2 are marked. At c1 the start is
                    // c0 and it gets span 2; at c2 the same start gets span 3. A plain cell ends
                    // the run.
                    if (horizontal != null && horizontal.Value == StringTable.Get(13682))
                    {
                        horizontal.Remove();
                        if (!columnSpanStart.HasValue)
                            columnSpanStart = column == 0 ? 0 : column - 1;
                        if (column > columnSpanStart.Value)
                            ((XElement)GetCell(cells, row, columnSpanStart.Value))
                                .SetAttributeValue(XmlNames2.ColumnSpanName, column - columnSpanStart.Value + 1);
                    }
                    else
                    {
                        columnSpanStart = null;
                    }

                    // Same as the horizontal rule per column: unmarked row 0 and marked rows 1 and
                    // 2 give the row-0 cell a span of 2, then of 3.
                    if (vertical != null && vertical.Value == StringTable.Get(13682))
                    {
                        vertical.Remove();
                        if (!rowSpanStart.HasValue)
                            rowSpanStart = row == 0 ? 0 : row - 1;
                        if (row > rowSpanStart.Value)
                            cells[rowSpanStart.Value, column]
                                .SetAttributeValue(XmlNames2.RowSpanName, row - rowSpanStart.Value + 1);
                    }
                    else
                    {
                        rowSpanStart = null;
                    }
                    rowSpanStarts[column] = rowSpanStart;
                }
            }
        }

        /// <summary>
        /// Adds a page holding text, one formatted line per separator-split segment. The new part
        /// is linked from root, linked to a master part and listed first in the pages element. It
        /// is not added to _contentParts.
        /// </summary>
        private void AppendTextPage(PartDocument root, string text)
        {
            var pagesElement = root.Document.Root.Elements()
                .First(e => e.Name.LocalName == StringTable.Get(14714));
            // Next id is one past the largest numeric id present, 1 when none has one; ids 3, 7
            // and 5 give 8.
            var index = pagesElement.Elements()
                .Select(e => new { Element = e, Id = e.Attribute(StringTable.Get(1514)) })
                .Where(it => it.Id != null)
                .Select(it => new { Page = it, Value = int.Parse(it.Id.Value) })
                .OrderByDescending(it => it.Value)
                .Select(it => it.Value)
                .FirstOrDefault() + 1;

            // Skips numbers whose part URI already exists; if the part for 8 exists, 9 is tried.
            while (_document.PartExists(new Uri(StringTable.Get(31592) + index + StringTable.Get(12000), UriKind.Relative)))
                index++;

            var part = _document.CreatePart(
                new Uri(StringTable.Get(31592) + index + StringTable.Get(12000), UriKind.Relative),
                StringTable.Get(30060));
            var lines = text.Split(new[] { StringTable.Get(31630) }, StringSplitOptions.None);
            var content = string.Join(
                StringTable.Get(31638),
                lines.Select(l => string.Format(CultureInfo.InvariantCulture, StringTable.Get(34400), l)).ToArray());
            var xml = XDocument.Parse(string.Format(CultureInfo.InvariantCulture, StringTable.Get(31672), content));

            var relationshipId = store.AddRelationship(root.Part, part.Uri.ToString(), StringTable.Get(30204), TargetMode.Internal, null);

            // Uses the first part whose URI contains entry 34748, or the fixed URI entry 33728
            // when none does.
            var master = _document.GetParts().FirstOrDefault(p => p.Uri.ToString().Contains(StringTable.Get(34748)));
            var masterUri = master != null
                ? master.Uri.ToString()
                : StringTable.Get(33728);
            store.AddRelationship(part, masterUri, StringTable.Get(33800), TargetMode.Internal, null);

            // AddFirst places the new page at the front of the pages element.
            pagesElement.AddFirst(new XElement(
                XName.Get(StringTable.Get(14734), StringTable.Get(14522)),
                new XAttribute(XName.Get(StringTable.Get(1514)), index),
                new XAttribute(XName.Get(StringTable.Get(1514), StringTable.Get(33962)), relationshipId)));

            PackageHelper.SaveDocument(part, xml, _cancellationToken);
        }

        /// <summary>
        /// Writes everything back; call it once, after all edits.
        /// </summary>
        public void Save(string notice)
        {
            foreach (var element in _markedElements)
                MergeCells(element);

            // The rewriter flushes its parts before the main document and relationships are saved.
            _rewriter.FlushAllParts();

            // Runs before the main document and relationships are saved, so the new page element
            // and its relationships are written too.
            if (!string.IsNullOrEmpty(notice))
                AppendTextPage(_mainDocumentPart, notice);

            PackageHelper.SaveDocument(_mainDocumentPart.Part, _mainDocumentPart.Document, _cancellationToken);
            // After AppendTextPage, so the relationships it adds are included.
            store.SaveAll();

            foreach (var page in _contentParts)
                PackageHelper.SaveDocument(page.Part, page.Document, _cancellationToken);

            foreach (var linked in _linkedParts.Values)
                PackageHelper.SaveDocument(linked.Part, linked.Document, _cancellationToken);
        }

        /// <summary>
        /// Pairs a copied part with its role: Primary for a page copy, Secondary for a linked copy;
        /// DuplicatePages filters on Kind to choose what enters _contentParts.
        /// </summary>
        public class PartEntry
        {
            public readonly PartDocument Part;
            public readonly XmlSettingsReader.SettingsLevel Kind;

            public PartEntry(PartDocument part, XmlSettingsReader.SettingsLevel kind)
            {
                Part = part;
                Kind = kind;
            }
        }
    }
}
