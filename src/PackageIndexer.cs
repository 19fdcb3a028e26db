/*
 * Indexes the main part of an OPC package and the parts it links to, so they can be templated and
 * saved together. The constructor picks and loads the main part's XML and finds its list of child
 * elements. It turns the entries of one element into XmlFragment objects grouped by the part each
 * targets, and drops one relationship type. It also opens a PartSection for each related part of
 * another type, keeping only those whose writer finds tags. The lookup methods map between child
 * ids, part URIs and relationship ids, caching what they resolve. Save must come last: it flushes
 * and disposes every section stream, rewrites fragment text, then writes the document and all
 * relationships.
 */
namespace Templating
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Packaging;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml.Linq;

    internal sealed class PackageIndexer
    {
        /// <summary>
        /// Main part whose XML is held in document, chosen in the constructor from one of three
        /// sources.
        /// </summary>
        private readonly PackagePart part;
        private readonly XDocument document;
        private readonly Func<string, IEnumerable<PackagePart>> mapPath;
        private readonly Regex tagRegex;
        private readonly CancellationToken cancellation;
        internal readonly NameRegistry IdGenerator;
        internal readonly RelationshipCache Relationships;
        /// <summary>
        /// First Sheets descendant of the document; every child-id lookup reads its child elements,
        /// so it is null when the document has none and those lookups then throw.
        /// </summary>
        private XElement childList;
        private readonly bool useAlternateMarker;
        public readonly Options Options;
        /// <summary>
        /// Fragments grouped by the part they target; GetFragments creates an empty,
        /// ByOwnerOrder-sorted registry on first request for a part.
        /// </summary>
        private readonly Dictionary<PackagePart, SortableRegistry<XmlFragment>> fragments = new Dictionary<PackagePart, SortableRegistry<XmlFragment>>();
        private readonly Dictionary<PackagePart, List<FieldTemplate>> hyperlinks = new Dictionary<PackagePart, List<FieldTemplate>>();
        private readonly Dictionary<PackagePart, List<ResponsiveImage>> bookmarks = new Dictionary<PackagePart, List<ResponsiveImage>>();
        /// <summary>
        /// Holds only sections whose writer reported at least one tag; the others are closed in the
        /// constructor.
        /// </summary>
        internal readonly PackageIndexer.PartSection[] Sections;
        /// <summary>
        /// Caches for GetElementForUri and GetPartByTarget, filled on first lookup and never
        /// cleared.
        /// </summary>
        private readonly Dictionary<Uri, XElement> elementsByUri = new Dictionary<Uri, XElement>();
        private readonly Dictionary<string, PackagePart> partsByTarget = new Dictionary<string, PackagePart>();

        public Uri PartUri()
        {
            return this.part.Uri;
        }

        public PackageIndexer(Func<string, IEnumerable<PackagePart>> mapPath, Func<object, string, string[], object>[] directives, Regex tagRegex, CancellationToken ct, int captureTimes, int referenceTimes, Package rootPackage, ITemplate template, bool useAlternateMarker, Options options)
        {
            this.mapPath = mapPath;
            this.tagRegex = tagRegex;
            this.cancellation = ct;
            this.Options = options;
            // Tries the first mapPath result, then the second, and only then asks the package for
            // a fixed relative URI, where Package.GetPart throws if no such part exists.
            this.part = mapPath(StringTable.jbq(17406)).FirstOrDefault<PackagePart>() ?? mapPath(StringTable.jbq(17558)).FirstOrDefault<PackagePart>() ?? rootPackage.GetPart(new Uri(StringTable.jbq(17666), UriKind.Relative));
            this.useAlternateMarker = useAlternateMarker;
            this.Relationships = new RelationshipCache(ct);
            this.IdGenerator = new NameRegistry(mapPath);
            this.document = PackageHelper.LoadDocument(this.part);
            this.childList = this.document.Descendants(XmlNames.Sheets).FirstOrDefault<XElement>();
            // Each child of this element becomes a fragment only if its unescaped value names an
            // existing child id, compared case-insensitively; other entries are skipped without
            // error.
            XElement element = this.document.Descendants(XmlNames.XmlName13).FirstOrDefault<XElement>();
            if (element != null)
            {
                // One buffer is shared by every FromElement call in the loop, while each call gets
                // its own new empty set.
                StringBuilder buffer = new StringBuilder();
                foreach (XElement current in element.Elements())
                {
                    string target = XmlFragment.Unescape(current.Value);
                    if ((target != null) && (this.FindChildById(target) != null))
                    {
                        PackagePart targetPart = this.GetPartByTarget(target);
                        XmlFragment item = XmlFragment.FromElement(current, targetPart, new HashSet<string>(), buffer);
                        // Same lazy creation as GetFragments, done inline for the target part.
                        SortableRegistry<XmlFragment> registry = this.fragments.TryGetValue(targetPart, out SortableRegistry<XmlFragment> existing) ? existing : (this.fragments[targetPart] = new SortableRegistry<XmlFragment>(XmlFragment.ByOwnerOrder));
                        registry.Add(item.Key, item);
                        this.IdGenerator.RegisterPendingName(item.Key);
                    }
                }
            }
            // Only the first relationship of this type is removed, and only if one exists.
            RelationshipCache.Relationship relationship = this.Relationships.GetRelationshipsByType(this.part, StringTable.jbq(17702)).FirstOrDefault<RelationshipCache.Relationship>();
            if (relationship != null)
            {
                this.Relationships.RemoveRelationship(this.part, relationship.Id);
            }
            IEnumerable<RelationshipCache.Relationship> sectionRelationships = this.Relationships.GetRelationshipsByType(this.part, StringTable.jbq(17860));
            List<PackageIndexer.PartSection> list = new List<PackageIndexer.PartSection>();
            foreach (RelationshipCache.Relationship current in sectionRelationships)
            {
                // Each target URI is resolved relative to the main part's URI before the part is
                // fetched.
                PackagePart sectionPart = rootPackage.GetPart(PackageHelper.ResolveRelative(this.part.Uri, current.GetTargetUri()));
                PackageIndexer.PartSection section = new PackageIndexer.PartSection(sectionPart, directives, tagRegex, ct, captureTimes, referenceTimes, template);
                // The stream is opened read/write in the PartSection constructor, so a section
                // with no tags is closed at once rather than kept open until Save.
                if (section.Writer.TagCount() != 0)
                {
                    list.Add(section);
                }
                else
                {
                    section.PartStream.Close();
                }
            }
            this.Sections = list.ToArray();
        }

        private XElement GetPartsElement()
        {
            // Matches on local name only, in any namespace; First throws if no element matches.
            return this.document.Descendants().First<XElement>(el => el.Name.LocalName == StringTable.jbq(18714));
        }

        public IEnumerable<string> GetChildIds()
        {
            // Every child must carry this attribute, or reading Value throws.
            return this.childList.Elements().Select<XElement, string>(el => el.Attribute(StringTable.jbq(4286)).Value);
        }

        public XAttribute GetChildIdAttribute(int index)
        {
            // Zero-based index; Skip then First throws when index is at or past the number of
            // children.
            return this.childList.Elements().Skip<XElement>(index).First<XElement>().Attribute(StringTable.jbq(4286));
        }

        public string GetChildIdValue(int index)
        {
            XAttribute attribute = this.GetChildIdAttribute(index);
            // AddRelationshipElement sets the alternate attribute when the source id matched the
            // tag regex, so this returns that source id instead of the generated one.
            XAttribute alternate = attribute.Parent.Attribute(StringTable.jbq(18006));
            return ((alternate != null) ? alternate.Value : attribute.Value);
        }

        public SortableRegistry<XmlFragment> GetFragments(PackagePart part)
        {
            SortableRegistry<XmlFragment> registry;
            if (!this.fragments.TryGetValue(part, out registry))
            {
                this.fragments[part] = registry = new SortableRegistry<XmlFragment>(XmlFragment.ByOwnerOrder);
            }
            return registry;
        }

        public void AddFragment(XmlFragment fragment)
        {
            // The registry is chosen by fragment.Target.SheetPart, not by any part passed in.
            this.GetFragments(fragment.Target.SheetPart).Add(fragment.Key, fragment);
        }

        public List<FieldTemplate> GetHyperlinks(PackagePart part)
        {
            List<FieldTemplate> list;
            if (!this.hyperlinks.TryGetValue(part, out list))
            {
                list = new List<FieldTemplate>();
                this.hyperlinks[part] = list;
            }
            return list;
        }

        public List<ResponsiveImage> GetBookmarks(PackagePart part)
        {
            List<ResponsiveImage> list;
            if (!this.bookmarks.TryGetValue(part, out list))
            {
                list = new List<ResponsiveImage>();
                this.bookmarks[part] = list;
            }
            return list;
        }

        /// <summary>
        /// Replaces any fragments already registered for targetPart rather than merging. Each copied
        /// fragment gets a freshly reserved name, and keys receives old key to new key, overwriting
        /// earlier entries with the same old key.
        /// </summary>
        public void CopyFragments(PackagePart sourcePart, PackagePart targetPart, Dictionary<string, string> keys)
        {
            // Source fragments are read in ByOwnerOrder, and the target's id is looked up once, so
            // targetPart must already be linked from the main part.
            List<XmlFragment> source = this.GetFragments(sourcePart).GetSorted();
            string sheetName = this.GetIdForUri(targetPart.Uri);

            SortableRegistry<XmlFragment> copies = new SortableRegistry<XmlFragment>(XmlFragment.ByOwnerOrder);

            foreach (XmlFragment fragment in source)
            {
                // IdGenerator reserves a new name for every copy, so copies never reuse source
                // keys.
                XmlFragment newItem = fragment.Relocate(targetPart, sheetName, this.IdGenerator.ReservePartName());
                copies.Add(newItem.Key, newItem);
                keys[fragment.Key] = newItem.Key;
            }

            this.fragments[targetPart] = copies;
        }

        public string GetIdForUri(Uri uri)
        {
            XElement element = this.GetElementForUri(uri);
            return element.Attribute(StringTable.jbq(4286)).Value;
        }

        public XElement GetElementForUri(Uri uri)
        {
            XElement element;
            if (!this.elementsByUri.TryGetValue(uri, out element))
            {
                string fileName = Path.GetFileName(uri.OriginalString);
                // Matches by file name alone, ignoring folders, and takes the first relationship
                // of the main part whose target ends in that name.
                RelationshipCache.Relationship relationship = this.Relationships.GetRelationships(this.part).FirstOrDefault<RelationshipCache.Relationship>(it => (Path.GetFileName(it.Target) == fileName));
                if (relationship == null)
                {
                    throw new KeyNotFoundException(StringTable.jbq(18048) + uri);
                }
                // First throws if no child element carries that relationship id.
                element = this.childList.Elements().First<XElement>(it => it.Attribute(PackageHelper.RelationshipName).Value == relationship.Id);
                this.elementsByUri[uri] = element;
            }
            return element;
        }

        public Uri GetUriForId(string id)
        {
            // Ids are compared exactly here, unlike the case-insensitive FindChildById.
            string target = this.GetPartsElement().Elements().Where<XElement>(el => el.Attribute(StringTable.jbq(18628)).Value == id).Select<XElement, string>(el => el.Attribute(PackageHelper.RelationshipName).Value).FirstOrDefault<string>();
            if (target == null)
            {
                throw new KeyNotFoundException(StringTable.jbq(18086) + id);
            }
            return this.Relationships.FindRelationship(this.part, target).GetTargetUri();
        }

        private XElement FindChildById(string id)
        {
            // Case-insensitive under the current culture; returns the first match or null.
            return this.childList.Elements().FirstOrDefault<XElement>(it => string.Compare(it.Attribute(StringTable.jbq(4286)).Value, id, StringComparison.CurrentCultureIgnoreCase) == 0);
        }

        public PackagePart GetPartByTarget(string id)
        {
            PackagePart targetPart;
            // The cache key is the id as passed, so ids differing only in case are cached
            // separately but resolve to the same part.
            if (!this.partsByTarget.TryGetValue(id, out targetPart))
            {
                XElement element = this.FindChildById(id);
                if (element == null)
                {
                    throw new KeyNotFoundException(StringTable.jbq(18136) + id);
                }
                RelationshipCache.Relationship relationship = this.Relationships.FindRelationship(this.part, element.Attribute(PackageHelper.RelationshipName).Value);
                // The folder comes from a fixed prefix, and only the file name is taken from the
                // relationship target.
                targetPart = this.part.Package.GetPart(new Uri(StringTable.jbq(18186) + Path.GetFileName(relationship.Target), UriKind.Relative));
                this.partsByTarget[id] = targetPart;
            }
            return targetPart;
        }

        /// <summary>
        /// Linear scan matching case-insensitively, like FindChildById; throws when nothing
        /// matches.
        /// </summary>
        public int IndexOfId(string childId)
        {
            int index = 0;
            foreach (string id in this.GetChildIds())
            {
                if (string.Compare(id, childId, StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    return index;
                }
                index++;
            }
            throw new KeyNotFoundException(StringTable.jbq(18136) + childId);
        }

        /// <summary>
        /// Returns the id that sits as far from id as target sits from source in child order. Example:
        /// source at 2, target at 5, id at 1 gives index 4. A result past the end throws.
        /// </summary>
        public string GetIdsBetween(string id, Uri source, Uri target)
        {
            int first = this.IndexOfId(this.GetIdForUri(source));
            int second = this.IndexOfId(this.GetIdForUri(target));
            int offset = this.IndexOfId(id);
            // A negative skip acts as zero: source at 5, target at 2 and id at 1 give skip -2,
            // which returns the first child id.
            return this.GetChildIds().Skip<string>((second - first) + offset).First<string>();
        }

        internal void RenameReferences(string oldName, string newName)
        {
            // An oldName with an apostrophe has it replaced by a string-table value before any
            // expression is searched.
            if (oldName.Contains<char>('\''))
            {
                oldName = oldName.Replace(StringTable.jbq(558), StringTable.jbq(564));
            }
            foreach (List<FieldTemplate> list in this.hyperlinks.Values)
            {
                foreach (FieldTemplate field in list)
                {
                    // Only fields whose expression contains the name are committed; all fragments
                    // of newName's part are then marked modified whatever they contain.
                    if (field.expression.Contains(oldName))
                    {
                        field.Commit(true);
                    }
                }
            }
            // Throws if newName is not a child id, after the matching fields have already been
            // committed.
            PackagePart targetPart = this.GetPartByTarget(newName);
            foreach (XmlFragment fragment in this.GetFragments(targetPart).GetSorted())
            {
                fragment.MarkModified(0);
            }
        }

        public int NextNumericId()
        {
            // Largest parsed number among children that have the attribute, plus one: values 1, 3
            // and 2 give 4, and with none FirstOrDefault gives 0, so the result is 1.
            return this.childList.Elements()
                .Select(el => new { Element = el, Attribute = el.Attribute(StringTable.jbq(18392)) })
                .Where(item => item.Attribute != null)
                .Select(item => new { Item = item, Number = PackageHelper.ParseDigits(item.Attribute.Value) })
                .OrderByDescending(item => item.Number)
                .Select(item => item.Number)
                .FirstOrDefault() + 1;
        }

        internal string AddRelationshipElement(Uri uri, int numericId, XElement anchor, string sourceId)
        {
            // The relationship is added first, and its id is what links the new child element to
            // the part.
            string relationshipId = this.Relationships.AddRelationship(this.part, uri.OriginalString, StringTable.jbq(18220), TargetMode.Internal, null);
            // Id is a fixed prefix followed by the decimal numericId, e.g. 7 appends "7".
            string id = StringTable.jbq(18378) + numericId.ToString();
            XElement content = new XElement(XmlNames.Sheet, new object[] { new XAttribute(StringTable.jbq(4286), id), new XAttribute(StringTable.jbq(18392), numericId), new XAttribute(PackageHelper.RelationshipName, relationshipId) });
            XElement source = this.childList.Elements().FirstOrDefault<XElement>(it => it.Attribute(StringTable.jbq(4286)).Value == sourceId);
            // Copies this attribute from the child whose id equals sourceId; since that attribute
            // already has a parent, LINQ to XML adds a copy and the source keeps its own.
            XAttribute attribute = (source != null) ? source.Attribute(StringTable.jbq(18410)) : null;
            if (attribute != null)
            {
                content.Add(attribute);
            }
            // Keeps the tagged source id on the new element so GetChildIdValue can return it
            // later.
            if (TagHelper.IsTagMatch(sourceId, this.tagRegex))
            {
                content.SetAttributeValue(StringTable.jbq(18006), sourceId);
            }
            // The new element goes straight after anchor, so anchor must already be in a tree or
            // AddAfterSelf throws.
            anchor.AddAfterSelf(content);
            return id;
        }

        public void AddPageElement(int id, Uri uri)
        {
            string relationshipId = this.Relationships.AddRelationship(this.part, uri.OriginalString, StringTable.jbq(18424), TargetMode.Internal, null);
            // The new entry is appended at the end of the element found by GetPartsElement,
            // pairing the id with the new relationship id.
            this.GetPartsElement().Add(new XElement(XName.Get(StringTable.jbq(18604), StringTable.jbq(4318)), new object[] { new XAttribute(StringTable.jbq(18628), id), new XAttribute(PackageHelper.RelationshipName, relationshipId) }));
        }

        public void ResetHyperlinks()
        {
            // Commits every collected field with false, unlike RenameReferences, which commits
            // only matching fields with true.
            foreach (KeyValuePair<PackagePart, List<FieldTemplate>> pair in this.hyperlinks)
            {
                foreach (FieldTemplate field in pair.Value)
                {
                    field.Commit(false);
                }
            }
        }

        /// <summary>
        /// Has every collected image write its attribute, across all parts.
        /// </summary>
        public void ResetBookmarks()
        {
            foreach (KeyValuePair<PackagePart, List<ResponsiveImage>> pair in this.bookmarks)
            {
                foreach (ResponsiveImage image in pair.Value)
                {
                    image.WriteAttribute();
                }
            }
        }

        public PackagePart Save()
        {
            // Only a direct child of the root is checked; if it is missing, no setting is touched.
            XElement settings = this.document.Root.Element(XmlNames.XmlName18);
            if (settings != null)
            {
                // The alternate marker always overwrites one attribute; otherwise another
                // attribute is set to 1 only when absent, so an existing value is kept.
                if (this.useAlternateMarker)
                {
                    settings.SetAttributeValue(StringTable.jbq(18646), StringTable.jbq(18666));
                }
                else if (settings.Attribute(StringTable.jbq(18682)) == null)
                {
                    settings.Add(new XAttribute(StringTable.jbq(18682), 1));
                }
            }
            for (int i = 0; i < this.Sections.Length; i++)
            {
                PackageIndexer.PartSection section = this.Sections[i];
                // Output is flushed before the stream is disposed; after Save the sections can no
                // longer be written.
                section.Writer.FlushOutput();
                section.PartStream.Dispose();
            }
            foreach (KeyValuePair<PackagePart, SortableRegistry<XmlFragment>> pair in this.fragments)
            {
                // Each fragment gets the quoted id of the part it is grouped under, which throws
                // if that part has no relationship from the main part.
                string title = RangeReference.QuoteSheetName(this.GetIdForUri(pair.Key.Uri));
                foreach (XmlFragment fragment in pair.Value.GetSorted())
                {
                    fragment.SetText(title);
                }
            }
            // The document is written after sections and fragments are done, and relationships are
            // saved last.
            PackageHelper.SaveDocument(this.part, this.document, this.cancellation);
            this.Relationships.SaveAll();
            return this.part;
        }

        /// <summary>
        /// Pairs an open part stream with the TemplateDocument that reads and rewrites it, plus a
        /// snapshot of its tags.
        /// </summary>
        internal class PartSection
        {
            public readonly TemplateDocument Writer;
            internal readonly Stream PartStream;
            public readonly HashSet<string> Tags;

            public PartSection(PackagePart part, Func<object, string, string[], object>[] directives, Regex tagRegex, CancellationToken ct, int captureTimes, int referenceTimes, ITemplate template)
            {
                this.PartStream = part.GetStream(FileMode.Open, FileAccess.ReadWrite);
                // ResetStream is passed as a callback so the writer can empty the stream and write
                // the part again from scratch.
                this.Writer = new TemplateDocument(this.PartStream, this.ResetStream, null, directives, tagRegex, ct, captureTimes, referenceTimes, template);
                // The tags are copied into a new set, so later changes to Writer.Tags do not reach
                // it.
                this.Tags = new HashSet<string>(this.Writer.Tags);
            }

            private Stream ResetStream()
            {
                // Truncates to zero length and hands back the same stream rather than opening a
                // new one.
                this.PartStream.SetLength(0L);
                return this.PartStream;
            }
        }
    }
}
