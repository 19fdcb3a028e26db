/*
 * Keeps two cell ranges, written as href attributes in presentation XML, in step as rows and
 * columns shift in the parts they point at, and swaps template tag text inside selected id
 * attributes of a second document. Create reads one range from the source document's sldLayoutId
 * element and an optional second one from the layout document's first sldMasterId, resolving that
 * range's part through the supplied lookup. InsertSpan, UpdateSpan and ExtendSpan rewrite the href
 * attributes, and RegisterCallback attaches handlers that edit the collected id attributes. Each
 * of these edits sets a shared flag, and Save writes both documents back only when the flag is
 * set.
 */
namespace Templating
{
    using System.Collections.Generic;
    using System.IO.Packaging;
    using System.Text;
    using System.Threading;
    using System.Xml.Linq;

    internal sealed class PackagePartEditor
    {
        public readonly string PartName;
        public readonly RangeReference OriginalSpan;
        /// <summary>
        /// Parsed in Create from the extLst attribute, and 0 when that attribute is absent or not
        /// an integer; only IsWithinSpan reads it.
        /// </summary>
        private int padding;
        public readonly string ReferenceName;
        public readonly RangeReference NewSpan;
        public readonly PackagePart OriginalPart;
        private readonly PackagePart targetPart;
        public PackagePart MainPart;
        private PackagePart sourcePart;
        private readonly XDocument targetDocument;
        private XDocument sourceDocument;
        private XElement masterElement;
        private XElement referenceElement;
        /// <summary>
        /// Live id attributes from children of the target root's XmlName38 element whose values
        /// contain one of three fixed markers; handlers change their values in place.
        /// </summary>
        private readonly List<XAttribute> tagAttributes;
        /// <summary>
        /// Shared builder: FormatSpan clears and refills it, and the change handlers pass it to
        /// ReplaceFirst.
        /// </summary>
        private readonly StringBuilder buffer;
        private bool modified;

        private PackagePartEditor(string id, RangeReference loc, int padding, string layout, RangeReference layoutLoc, PackagePart layoutPart, PackagePart pagePart, XDocument xDoc, StringBuilder builder)
        {
            this.tagAttributes = new List<XAttribute>(0);
            this.PartName = id;
            this.OriginalSpan = loc;
            this.padding = padding;
            this.ReferenceName = layout;
            this.NewSpan = layoutLoc;
            this.OriginalPart = layoutPart;
            this.targetPart = pagePart;
            this.targetDocument = xDoc;
            this.buffer = builder;
            // Without this element tagAttributes stays empty, so RegisterCallback later returns at
            // once.
            XElement parent = this.targetDocument.Root.Element(XmlNames.XmlName38);
            if (parent == null)
            {
                return;
            }
            foreach (XElement element in parent.Elements())
            {
                XAttribute xAttribute = element.Attribute("id");
                if (xAttribute == null)
                {
                    continue;
                }
                string val = xAttribute.Value;
                if (val.Contains("nThumb") || val.Contains("pic:") || val.Contains("{DCBC06CD-90E8-455F-9C94-A89428DF3616}"))
                {
                    this.tagAttributes.Add(xAttribute);
                }
            }
        }

        /// <summary>
        /// The source root must carry an id attribute, and an sldLayoutId child with an href, or
        /// the dereference throws a NullReferenceException; the master entry in layoutDoc is
        /// optional.
        /// </summary>
        internal static PackagePartEditor Create(PackagePart pagePart, PackagePart slidePart, XDocument xDoc, PackagePart layoutPart, XDocument layoutDoc, System.Func<string, PackagePart> relatedPart, StringBuilder builder)
        {
            XElement layoutIdElement = xDoc.Root.Element(XName.Get("sldLayoutId", "http://schemas.openxmlformats.org/presentationml/2006/main"));
            XElement propertiesElement = xDoc.Root.Element(XName.Get("presentationPr", "http://schemas.openxmlformats.org/presentationml/2006/main"));
            XAttribute paddingAttribute = propertiesElement != null ? propertiesElement.Attribute("extLst") : null;
            int padding = 0;
            if (paddingAttribute != null)
            {
                // A failed parse leaves padding at 0, which turns off the band match in
                // IsWithinSpan.
                int.TryParse(paddingAttribute.Value, out padding);
            }
            XElement masterElement = FindContentElement(layoutDoc);
            string masterReference = ReadNameAttribute(masterElement);
            // With no sldMasterId or no href, masterPart, NewSpan and masterElement are all null,
            // so each span method skips its first branch.
            PackagePart masterPart = (null != masterReference) ? relatedPart.Invoke(masterReference) : null;
            // Arguments fill fields crosswise: masterPart becomes OriginalPart, layoutPart becomes
            // targetPart and layoutDoc becomes targetDocument; the initializer then sets the
            // source-side fields.
            return new PackagePartEditor(xDoc.Root.Attribute("id").Value, RangeReference.Parse(pagePart, layoutIdElement.Attribute("href").Value), padding, ReadAttributeValue(masterElement), (masterElement != null && masterElement.Attribute("href") != null) ? RangeReference.Parse(masterPart, masterElement.Attribute("href").Value) : null, masterPart, layoutPart, layoutDoc, builder)
            {
                MainPart = pagePart,
                sourcePart = slidePart,
                sourceDocument = xDoc,
                masterElement = masterElement,
                referenceElement = layoutIdElement
            };
        }

        internal void RegisterCallback(DocumentPartWriter context, List<PartLinkSet> r)
        {
            if (this.tagAttributes.Count == 0)
            {
                return;
            }
            // Only the first collected attribute whose value contains the tag text is chosen, and
            // the handler edits only that one.
            var target = this.tagAttributes.Find((XAttribute it) => it.Value.Contains(((TemplateTag)context.Source).Value));
            if (target == null)
            {
                return;
            }
            // The handler is attached only when the tag belongs to an external link set for
            // ReferenceName whose first row is the table node's row, or when the table node
            // falls inside NewSpan.
            if ((null != this.ReferenceName && null != r && null != context.TableNode && r.Exists((PartLinkSet it) => it.RelationId == this.ReferenceName && it.IsExternal && it.MatchesAnyValue(((TemplateTag)context.Source).Value) && it.Relations.GetFirstRow() == context.TableNode.GetPosition())) || (null != this.NewSpan && this.NewSpan.ContainsRecord(context.TableNode)))
            {
                // A null value is ignored; an empty string leaves the attribute unchanged but
                // still sets modified, so Save still writes both documents.
                context.AddChangeHandler(delegate(object value)
                {
                    if (value == null)
                    {
                        return;
                    }
                    string text = value.ToString();
                    if (text.Length != 0)
                    {
                        target.Value = PackageHelper.ReplaceFirst(target.Value, ((TemplateTag)context.Source).Value, text, this.buffer);
                    }
                    this.modified = true;
                });
            }
        }

        /// <summary>
        /// Returns the first sldMasterId under sldMasterIdLst, or null when either element is
        /// missing.
        /// </summary>
        public static XElement FindContentElement(XDocument xDoc)
        {
            XElement descendant = xDoc.Root.Element(XName.Get("sldMasterIdLst", "http://schemas.openxmlformats.org/presentationml/2006/main"));
            if (null == descendant)
            {
                return null;
            }
            return descendant.Element(XName.Get("sldMasterId", "http://schemas.openxmlformats.org/presentationml/2006/main"));
        }

        /// <summary>
        /// Gives the id attribute's value, or null when the element or the attribute is absent;
        /// Create uses it as ReferenceName.
        /// </summary>
        public static string ReadAttributeValue(XElement masterID)
        {
            if (null == masterID)
            {
                return null;
            }
            if (masterID.Attribute("id") == null)
            {
                return null;
            }
            return masterID.Attribute("id").Value;
        }

        /// <summary>
        /// Gives the href attribute's value, or null when the element or the attribute is absent;
        /// Create resolves it to the master part.
        /// </summary>
        public static string ReadNameAttribute(XElement masterID)
        {
            if (null == masterID)
            {
                return null;
            }
            if (masterID.Attribute("href") == null)
            {
                return null;
            }
            return masterID.Attribute("href").Value;
        }

        /// <summary>
        /// Clears the shared builder before writing, and ToString returns a new string, so later
        /// reuse of the builder does not change the result.
        /// </summary>
        private string FormatSpan(RangeReference range)
        {
            StringBuilder sb = this.buffer;
            sb.Length = 0;
            range.AppendTo(sb);
            return sb.ToString();
        }

        /// <summary>
        /// Handles an insertion in a part: a tracked range that IsAfter reports as after the
        /// changed range is grown. NewSpan uses ExtendToLastRow and OriginalSpan uses ExtendDown.
        /// Both branches can fire in one call when MainPart and OriginalPart are the same part.
        /// </summary>
        public void InsertSpan(PackagePart pack, RangeReference range, int inc)
        {
            if (null != this.masterElement && this.OriginalPart == pack && this.NewSpan.IsAfter(range))
            {
                this.NewSpan.ExtendToLastRow(inc);
                this.masterElement.Attribute("href").Value = this.FormatSpan(this.NewSpan);
                this.modified = true;
            }
            if (this.MainPart == pack && this.OriginalSpan.IsAfter(range))
            {
                this.OriginalSpan.ExtendDown(inc);
                this.referenceElement.Attribute("href").Value = this.FormatSpan(this.OriginalSpan);
                this.modified = true;
            }
        }

        /// <summary>
        /// Like InsertSpan, but a range qualifies when OverlapsRows reports an overlap with the
        /// changed range, and both spans use ExtendDown by inc.
        /// </summary>
        public void UpdateSpan(PackagePart pack, RangeReference range, int inc)
        {
            if (null != this.masterElement && this.OriginalPart == pack && this.NewSpan.OverlapsRows(range))
            {
                this.NewSpan.ExtendDown(inc);
                this.masterElement.Attribute("href").Value = this.FormatSpan(this.NewSpan);
                this.modified = true;
            }
            if (this.MainPart == pack && this.OriginalSpan.OverlapsRows(range))
            {
                this.OriginalSpan.ExtendDown(inc);
                this.referenceElement.Attribute("href").Value = this.FormatSpan(this.OriginalSpan);
                this.modified = true;
            }
        }

        /// <summary>
        /// A range qualifies when CoversColumns reports that it covers the changed range's columns;
        /// it is moved with MoveBy rather than grown, and its href is rewritten.
        /// </summary>
        public void ExtendSpan(PackagePart pack, RangeReference range, int inc)
        {
            if (null != this.masterElement && this.OriginalPart == pack && this.NewSpan.CoversColumns(range))
            {
                this.NewSpan.MoveBy(inc);
                this.masterElement.Attribute("href").Value = this.FormatSpan(this.NewSpan);
                this.modified = true;
            }
            if (this.MainPart == pack && this.OriginalSpan.CoversColumns(range))
            {
                this.OriginalSpan.MoveBy(inc);
                this.referenceElement.Attribute("href").Value = this.FormatSpan(this.OriginalSpan);
                this.modified = true;
            }
        }

        /// <summary>
        /// Reads a single cell reference from the guide element's ReferenceAttribute; a wrong part,
        /// a missing element or attribute, or text that does not parse as a cell gives false.
        /// </summary>
        public bool IsAffected(PackagePart pack, XElement guide)
        {
            if (this.MainPart != pack || guide == null)
            {
                return false;
            }
            XAttribute xAttribute = guide.Attribute(XmlNames.ReferenceAttribute);
            if (null == xAttribute)
            {
                return false;
            }
            RangeReference.CellPosition? cell = RangeReference.TryParseCell(xAttribute.Value);
            if (!cell.HasValue)
            {
                return false;
            }
            return this.IsWithinSpan(pack, cell.Value);
        }

        /// <summary>
        /// False for any part other than MainPart; otherwise true when the cell meets OriginalSpan,
        /// or lies in the padded band checked below.
        /// </summary>
        public bool IsWithinSpan(PackagePart pack, RangeReference.CellPosition loc)
        {
            if (this.MainPart != pack)
            {
                return false;
            }
            if (loc.Intersects(this.OriginalSpan))
            {
                return true;
            }
            // Padding widens the match to a band on the column just right of OriginalSpan's first column,
            // above its first row. With first row 10 and padding 3, rows 6 through 8
            // match, and row 9 does not.
            if (this.padding > 0 && loc.Column == this.OriginalSpan.GetFirstColumn() + 1 && loc.Row < this.OriginalSpan.GetFirstRow() - 1)
            {
                return loc.Row > (this.OriginalSpan.GetFirstRow() - 2 - this.padding);
            }
            return false;
        }

        /// <summary>
        /// Writes the source document to sourcePart and the target document to targetPart, passing
        /// the token to each save; when nothing was modified, neither part is written.
        /// </summary>
        public void Save(CancellationToken cToken)
        {
            if (this.modified)
            {
                PackageHelper.SaveDocument(this.sourcePart, this.sourceDocument, cToken);
                PackageHelper.SaveDocument(this.targetPart, this.targetDocument, cToken);
            }
        }
    }
}
