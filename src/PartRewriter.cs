/*
 * Loads an XML part from a package, wraps each root child that has a start anchor as a ShapeNode
 * (or an ImageNode when it also has a complete end anchor), and lets callers read text, move,
 * copy, remove, retag and add these anchored elements before writing the part back. Nodes share
 * their owner's node list, dirty flag and StringBuilder. Every mutating call sets isDirty, and a
 * node's position lives in its Position field until Refresh writes it into the anchor elements.
 * SaveChanges refreshes every node and saves only when something changed, so edits reach the
 * package only once it runs.
 */
namespace Templating
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Packaging;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Xml.Linq;
    internal sealed partial class PartRewriter
    {
        private readonly RelationshipCache relationships;
        private readonly PackagePart relationshipsPart;
        private readonly XDocument document;
        internal readonly PackagePart Part;
        /// <summary>
        /// Holds every parsed or added node in document order of insertion; Duplicate, Detach and
        /// RemoveNodes keep it in step with the XML tree.
        /// </summary>
        private readonly List<ShapeNode> nodes;
        private bool isDirty;
        /// <summary>
        /// Post-incremented for each element inserted by AddImage or AppendImageElement, so those
        /// elements get distinct numbers starting at 0 within one rewriter.
        /// </summary>
        private int nextId;
        /// <summary>
        /// One StringBuilder reused by CollectText, SetText and SetAttribute, so those calls must
        /// not overlap.
        /// </summary>
        private readonly StringBuilder buffer;
        public PartRewriter(RelationshipCache provider, PackagePart sourcePart, PackagePart relPart)
        {
            this.nodes = new List<ShapeNode>();
            this.buffer = new StringBuilder();
            this.relationships = provider;
            this.Part = sourcePart;
            this.document = PackageHelper.LoadDocument(sourcePart);
            this.relationshipsPart = relPart;
            // Only direct children of the root are examined, all with isTopLevel false; children
            // without a usable start anchor yield null and are simply not tracked.
            foreach (XElement element in this.document.Root.Elements())
            {
                this.ParseNode(element, false);
            }
        }
        private ShapeNode ParseNode(XElement element, bool isTopLevel)
        {
            XElement anchor = element.Element(XmlNames.StartAnchor);
            if (anchor == null)
            {
                return null;
            }
            XElement column = anchor.Element(XmlNames.AnchorColumn);
            XElement row = anchor.Element(XmlNames.AnchorRow);
            if (column == null || row == null)
            {
                return null;
            }
            XElement end = element.Element(XmlNames.EndAnchor);
            // A node becomes an ImageNode only when the end anchor has both coordinate elements;
            // otherwise it falls through to a plain ShapeNode.
            if (end != null)
            {
                XElement endColumn = end.Element(XmlNames.AnchorColumn);
                XElement endRow = end.Element(XmlNames.AnchorRow);
                if (endColumn != null && endRow != null)
                {
                    ImageNode image = new ImageNode(element, column, row, this, endColumn, endRow, isTopLevel);
                    this.nodes.Add(image);
                    return image;
                }
            }
            ShapeNode node = new ShapeNode(element, column, row, this, isTopLevel);
            this.nodes.Add(node);
            return node;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public bool HasNodes()
        {
            return this.nodes.Count > 0;
        }
        public IEnumerable<ShapeNode> GetNodes()
        {
            return this.nodes;
        }
        public void CollectImages(List<RangeReference> images)
        {
            foreach (ShapeNode node in this.nodes)
            {
                ImageNode image = node as ImageNode;
                if (image != null)
                {
                    images.Add(image.GetImage());
                }
            }
        }
        internal void RemoveNodes(List<ShapeNode> removed)
        {
            // The flag is set even when the list is empty, so the next SaveChanges writes the
            // part.
            this.isDirty = true;
            foreach (ShapeNode node in removed)
            {
                // Each node may appear once in the list: removing an element that has already been
                // removed throws, because it no longer has a parent.
                node.Element.Remove();
                this.nodes.Remove(node);
            }
        }
        public ShapeNode AddImage(ELVIVEX.Templater.ImageInfo info, PackagePart imagePart, RangeReference.CellPosition position)
        {
            // The relationship is registered first because its id is embedded in the new element's
            // markup.
            string relationshipId = this.relationships.AddRelationship(this.Part, imagePart.Uri.OriginalString, StringTable.jbq(5894), TargetMode.Internal, null);
            // Sizes are converted at 914400 units per inch: a 192-pixel width at 96 per inch gives
            // 914400 * 192 / 96 = 1828800. The row is written as Position.Row - 1, matching how
            // ShapeNode reads it back.
            this.document.Root.Add(XElement.Parse(string.Format(CultureInfo.InvariantCulture, StringTable.jbq(6044), position.Column, position.Row - 1, this.nextId++, Path.GetFileName(imagePart.Uri.OriginalString), relationshipId, (long)(914400L * info.Width / info.HorizontalResolution), (long)(914400L * info.Height / info.VerticalResolution))));
            this.isDirty = true;
            // Root.Add appends, so LastNode is the element just added; ParseNode wraps it as
            // top-level, or returns null if the markup has no complete start anchor.
            return this.ParseNode(this.document.Root.LastNode as XElement, true);
        }
        public ShapeNode AppendImageElement(PackagePart imagePart, RangeReference.CellPosition position, long width, long height, PackagePart sourcePart)
        {
            string relationshipId = this.relationships.AddRelationship(this.Part, imagePart.Uri.OriginalString, StringTable.jbq(5894), TargetMode.Internal, null);
            // Without a source part the extension slot in the markup is filled with an empty
            // string.
            string extensions = string.Empty;
            if (sourcePart != null)
            {
                string sourceId = this.relationships.AddRelationship(this.Part, sourcePart.Uri.OriginalString, StringTable.jbq(5894), TargetMode.Internal, null);
                extensions = string.Concat(StringTable.jbq(7906), sourceId, StringTable.jbq(7930));
            }
            // Unlike AddImage, width and height are inserted exactly as given, with no resolution
            // conversion.
            this.document.Root.Add(XElement.Parse(string.Format(CultureInfo.InvariantCulture, StringTable.jbq(7936), position.Column, position.Row - 1, this.nextId++, Path.GetFileName(imagePart.Uri.OriginalString), relationshipId, width, height, extensions)));
            this.isDirty = true;
            return this.ParseNode(this.document.Root.LastNode as XElement, true);
        }
        public void SaveChanges(CancellationToken cancellationToken)
        {
            if (!this.isDirty)
            {
                return;
            }
            // Positions changed by Shift exist only in the node objects until Refresh copies them
            // into the anchor elements, so this must precede the save.
            foreach (ShapeNode node in this.nodes)
            {
                node.Refresh();
            }
            PackageHelper.SaveDocument(this.Part, this.document, cancellationToken);
            // Cleared only after a successful save, so a failed or cancelled save leaves the part
            // marked as changed.
            this.isDirty = false;
        }
        internal partial class ShapeNode
        {
            public readonly XElement Element;
            private readonly XElement[] textElements;
            private readonly XElement rowElement;
            private readonly XElement columnElement;
            public RangeReference.CellPosition Position;
            private bool changed;
            protected readonly PartRewriter owner;
            public readonly bool isTopLevel;
            internal readonly XAttribute TagAttribute;
            /// <summary>
            /// The inverse of UpdateLabels: the column element holds Row - 1, the row element Column.
            /// Text runs and the first picture element's tag attribute (the roles the other
            /// processors read) are kept for tag parsing.
            /// </summary>
            public ShapeNode(XElement element, XElement column, XElement row, PartRewriter owner, bool isTopLevel)
            {
                this.Element = element;
                this.columnElement = column;
                this.rowElement = row;
                this.owner = owner;
                this.isTopLevel = isTopLevel;
                // For example, a column element holding 4 gives Position.Row 5.
                this.Position = new RangeReference.CellPosition(PackageHelper.ParseDigits(column.Value) + 1, PackageHelper.ParseDigits(row.Value));
                // The text runs are captured once here; text added to the element later is not
                // seen by CollectText or SetText.
                this.textElements = element.Descendants(XmlNames.ShapeText).ToArray();
                XElement picture = element.Descendants(XmlNames.Picture).FirstOrDefault();
                // Null when there is no picture descendant or it lacks the attribute, and
                // SetAttribute then cannot be used on this node.
                this.TagAttribute = picture != null ? picture.Attribute(StringTable.jbq(10236)) : null;
            }
            public string CollectText()
            {
                // The shared buffer is cleared first, and ToString hands back an independent
                // string before another call reuses it.
                StringBuilder text = this.owner.buffer;
                text.Length = 0;
                foreach (XElement element in this.textElements)
                {
                    text.Append(element.Value);
                }
                return text.ToString();
            }
            public void Shift(int columnOffset, int rowOffset)
            {
                this.changed = true;
                // The first argument is added to Row and the second to Column; the anchor elements
                // are rewritten only on the next Refresh.
                this.Position = new RangeReference.CellPosition(this.Position.Row + columnOffset, this.Position.Column + rowOffset);
                this.owner.isDirty = true;
            }
            protected virtual ShapeNode CreateChild(XElement element)
            {
                XElement anchor = element.Element(XmlNames.StartAnchor);
                XElement column = anchor.Element(XmlNames.AnchorColumn);
                XElement row = anchor.Element(XmlNames.AnchorRow);
                return new ShapeNode(element, column, row, this.owner, true);
            }
            internal ShapeNode Duplicate(int rowOffset, int columnOffset)
            {
                // Writing pending positions first makes the clone start from this node's current
                // coordinates rather than stale XML values.
                this.Refresh();
                XElement copyElement = new XElement(this.Element);
                // The copy goes at the end of the same parent, so it follows every existing
                // sibling.
                this.Element.Parent.Add(copyElement);
                // CreateChild re-reads the anchors from the clone, so the copy edits its own
                // elements and never the original's.
                ShapeNode copy = this.CreateChild(copyElement);
                // Duplicate's columnOffset reaches Shift's first parameter, so it is added to the
                // copy's Row, and rowOffset to its Column.
                copy.Shift(columnOffset, rowOffset);
                this.owner.nodes.Add(copy);
                this.owner.isDirty = true;
                return copy;
            }
            internal void Detach()
            {
                this.owner.nodes.Remove(this);
                this.owner.isDirty = true;
                this.Element.Remove();
            }
            public void SetText(string tag, object value)
            {
                // The run replacement works in place on the captured runs; a null value becomes an
                // empty string.
                PackageHelper.ReplaceInRuns(this.textElements, tag, (value == null) ? string.Empty : value.ToString(), true, this.owner.buffer);
                this.changed = true;
                // Refresh runs at once, so the anchors are rewritten together with the text.
                this.Refresh();
                this.owner.isDirty = true;
            }
            public void SetAttribute(string tag, object value)
            {
                string text = (value != null) ? value.ToString() : string.Empty;
                // Only the first occurrence of the tag in the attribute value is replaced.
                this.TagAttribute.Value = PackageHelper.ReplaceFirst(this.TagAttribute.Value, tag, text, this.owner.buffer);
                this.changed = true;
                this.Refresh();
                this.owner.isDirty = true;
            }
            public void Refresh()
            {
                // The changed flag makes SaveChanges rewrite only the nodes that Shift, SetText or
                // SetAttribute touched.
                if (!this.changed)
                {
                    return;
                }
                this.changed = false;
                this.UpdateLabels();
            }
            protected virtual void UpdateLabels()
            {
                this.columnElement.Value = (this.Position.Row - 1).ToString();
                // Row and column are stored crosswise here: the column element gets Row - 1 and
                // the row element gets Column, as the constructor expects when it reads them.
                this.rowElement.Value = this.Position.Column.ToString();
            }
        }
        private partial class ImageNode : ShapeNode
        {
            private readonly XElement endRowElement;
            private readonly XElement endColumnElement;
            private readonly RangeReference range;
            public ImageNode(XElement element, XElement column, XElement row, PartRewriter owner, XElement endColumn, XElement endRow, bool isTopLevel)
                : base(element, column, row, owner, isTopLevel)
            {
                this.endColumnElement = endColumn;
                this.endRowElement = endRow;
                // Inverse of UpdateLabels: the end elements hold the last column and last row as is.
                this.range = new RangeReference(owner.relationshipsPart, RangeReference.ColumnNameAt(this.Position.Column), this.Position.Row, RangeReference.ColumnNameAt(PackageHelper.ParseDigits(endRow.Value)), PackageHelper.ParseDigits(endColumn.Value));
            }
            public RangeReference GetImage()
            {
                // The range is realigned with Position lazily: if the range starts at row 3 and
                // the node now sits at row 5, ExtendDown receives 2.
                if (this.range.GetFirstRow() != this.Position.Row)
                {
                    this.range.ExtendDown(this.Position.Row - this.range.GetFirstRow());
                }
                if (this.range.GetFirstColumn() != this.Position.Column)
                {
                    this.range.MoveBy(this.Position.Column - this.range.GetFirstColumn());
                }
                return this.range;
            }
            protected override ShapeNode CreateChild(XElement element)
            {
                XElement anchor = element.Element(XmlNames.StartAnchor);
                XElement column = anchor.Element(XmlNames.AnchorColumn);
                XElement row = anchor.Element(XmlNames.AnchorRow);
                XElement end = element.Element(XmlNames.EndAnchor);
                XElement endColumn = end.Element(XmlNames.AnchorColumn);
                XElement endRow = end.Element(XmlNames.AnchorRow);
                // Rebuilding an ImageNode gives the copy its own range, taken from the cloned end
                // anchor.
                return new ImageNode(element, column, row, this.owner, endColumn, endRow, true);
            }
            protected override void UpdateLabels()
            {
                base.UpdateLabels();
                // The end elements are derived from the new start and the range size: starting at
                // row 5 with 3 rows gives 5 + 3 - 1 = 7 in the end column element.
                this.endColumnElement.Value = (this.Position.Row + this.range.RowCount() - 1).ToString();
                this.endRowElement.Value = (this.Position.Column + this.range.ColumnSpan() - 1).ToString();
            }
        }
    }
}
