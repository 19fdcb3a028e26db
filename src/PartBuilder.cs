/*
 * Loads a part's XML document into an in-memory model of rows (SegmentNode, kept both as a doubly
 * linked list and in the ordered nodes list) and their cells (SegmentEntry, kept sorted by Start
 * within each row). It then attaches to each cell the link elements, synchronizer edits, section
 * shapes, part link sets and fragments that touch its position. Cells that carry a formula element
 * go through CreateField, which may build a FieldTemplate and register it with this part and with
 * every other part it targets. Callers then shift, repeat, copy and move rows and cells through
 * the node, entry and Resolve methods, which keep edits, ranges and relationships in step. Save
 * writes the model back: it flushes sections and the synchronizer, rebuilds the registry element,
 * may add a warning element, and streams the root with WriteData standing in for the data element.
 * The cursor field is shared by FindNodeByPosition and GetOrCreateNode to speed up lookups that
 * move forward through the rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Templating
{
    internal sealed partial class PartBuilder
    {
        public partial struct NeighborPair
        {
            /// <summary>
            /// The last node visited by FindNeighbors before it reached or passed the target
            /// position; it equals Next when the walk starts exactly on the target.
            /// </summary>
            public readonly SegmentNode Previous;

            /// <summary>
            /// Set only when FindNeighbors lands exactly on the target position; the one-argument
            /// constructor leaves it null.
            /// </summary>
            public readonly SegmentNode Next;

            public NeighborPair(SegmentNode previous, SegmentNode next)
            {
                Previous = previous;
                Next = next;
            }

            /// <summary>
            /// Used when no node sits at the target position, so Next stays null.
            /// </summary>
            public NeighborPair(SegmentNode previous) : this(previous, null) { }
        }

        /// <summary>
        /// One row of the model: its Position, the recognised row attributes split into fields, any
        /// leftover attributes, and a cell list ordered by ascending Start. It is linked to its
        /// neighbours through PreviousNode and NextNode and sits at the matching place in the
        /// owner's nodes list.
        /// </summary>
        internal sealed class SegmentNode
        {
            /// <summary>
            /// The constructors, RemoveNode and GetOrCreateNode keep this link and its mirror,
            /// NextNode, consistent on both sides.
            /// </summary>
            internal SegmentNode PreviousNode;

            internal SegmentNode NextNode;

            internal readonly PartBuilder Owner;

            private string[] aliases;

            /// <summary>
            /// Row number, written back as the reference attribute in WriteData, so changing it
            /// renumbers the row and every cell reference in it on save.
            /// </summary>
            public int Position;

            /// <summary>
            /// Null for a row that has no cells. FindEntry, GetOrAddEntry, LinkEntries and Repeat
            /// all assume ascending Start order.
            /// </summary>
            public List<SegmentEntry> Entries;

            /// <summary>
            /// Repeat reads this value as a colon-separated pair and, when the second half is an
            /// integer, moves that integer by the repeat offset.
            /// </summary>
            public string Name;

            public string Type;

            /// <summary>
            /// Each of these string fields holds one recognised row attribute, so WriteData can
            /// write them back in a fixed order. CopyAttributes copies all of them.
            /// </summary>
            public string Attribute21;

            public string Attribute19;

            public string Attribute20;

            public string Attribute28;

            public string Attribute27;

            public string Attribute23;

            public string Attribute24;

            public string Attribute25;

            public string Label;

            /// <summary>
            /// Row attributes that match no named field, kept in document order and written after
            /// the named ones.
            /// </summary>
            public List<XAttribute> Attributes;

            /// <summary>
            /// Built on the first call from a string-table prefix and the absolute hash code, then
            /// cached in aliases so later calls return the same array.
            /// </summary>
            public string[] GetAliases()
            {
                return aliases ?? (aliases = new[] { StringTable.jbq(28022) + Math.Abs(GetHashCode()).ToString() });
            }

            /// <summary>
            /// Creates an empty row at position c and splices it between f and h by fixing their
            /// links. It does not touch the nodes list; GetOrCreateNode and AppendNode add it
            /// there. When both neighbours are null it throws if the data element has children, so
            /// an unlinked row is allowed only while the data element is absent or empty.
            /// </summary>
            internal SegmentNode(PartBuilder a, int c, SegmentNode f, SegmentNode h)
            {
                Owner = a;

                if (f == null && h == null && a.dataElement != null && a.dataElement.HasElements)
                    throw new ArgumentException(StringTable.jbq(28038));

                Position = c;
                PreviousNode = f;
                NextNode = h;

                if (f != null)
                    f.NextNode = this;

                if (h != null)
                    h.PreviousNode = this;
            }

            /// <summary>
            /// Parses a row element. Position starts as the ordinal f and is replaced by the parsed
            /// reference attribute when there is one. Cells are not read here; the PartBuilder
            /// constructor reads them afterwards.
            /// </summary>
            public SegmentNode(PartBuilder a, XElement c, int f)
            {
                Owner = a;

                Position = f;

                foreach (var attribute in c.Attributes())
                {
                    var name = attribute.Name;

                    if (name == XmlNames.ReferenceAttribute)
                    {
                        Position = PackageHelper.ParseDigits(attribute.Value);
                        continue;
                    }

                    if (name == XmlNames.XmlName22)
                    {
                        Name = attribute.Value;
                        continue;
                    }

                    if (name == XmlNames.XmlName07)
                    {
                        Type = attribute.Value;
                        continue;
                    }

                    if (name == XmlNames.XmlName21)
                    {
                        Attribute21 = attribute.Value;
                        continue;
                    }

                    if (name == XmlNames.XmlName19)
                    {
                        Attribute19 = attribute.Value;
                        continue;
                    }

                    if (name == XmlNames.XmlName20)
                    {
                        Attribute20 = attribute.Value;
                        continue;
                    }

                    if (name == XmlNames.XmlName28)
                    {
                        Attribute28 = attribute.Value;
                        continue;
                    }

                    if (name == XmlNames.XmlName27)
                    {
                        Attribute27 = attribute.Value;
                        continue;
                    }

                    if (name == XmlNames.XmlName23)
                    {
                        Attribute23 = attribute.Value;
                        continue;
                    }

                    if (name == XmlNames.XmlName24)
                    {
                        Attribute24 = attribute.Value;
                        continue;
                    }

                    if (name == XmlNames.XmlName25)
                    {
                        Attribute25 = attribute.Value;
                        continue;
                    }

                    if (name == XmlNames.XmlName26)
                    {
                        Label = attribute.Value;
                        continue;
                    }

                    // The list is created only when an unrecognised attribute turns up, so
                    // Attributes stays null for most rows.
                    if (Attributes == null)
                        Attributes = new List<XAttribute>(2);

                    Attributes.Add(attribute);
                }
            }

            /// <summary>
            /// Linear scan that stops as soon as Start passes a, which relies on ascending order.
            /// Example: starts 1, 3, 7 with a = 4 stops at 7 and returns null.
            /// </summary>
            public SegmentEntry FindEntry(int a)
            {
                if (Entries == null)
                    return null;

                foreach (var entry in Entries)
                {
                    if (entry.Start == a)
                        return entry;
                    if (entry.Start > a)
                        return null;
                }

                return null;
            }

            /// <summary>
            /// Returns the entry at column a, or inserts an empty one at its sorted place. When the
            /// list is empty or the last Start is below a, index stays at Count and the new entry
            /// is appended without scanning. Example: starts 2, 5 with a = 4: the last Start 5 is
            /// at least 4, so it scans, breaks at index 1 and inserts there, giving 2, 4, 5.
            /// </summary>
            public SegmentEntry GetOrAddEntry(int a)
            {
                if (Entries == null)
                    Entries = new List<SegmentEntry>(1);

                var index = Entries.Count;
                if (Entries.Count > 0 && Entries[Entries.Count - 1].Start >= a)
                {
                    for (index = 0; index < Entries.Count; index++)
                    {
                        var existing = Entries[index];
                        if (existing.Start == a)
                            return existing;

                        if (existing.Start > a)
                            break;
                    }
                }

                // A null source leaves every content field empty, so the new entry is only a
                // placeholder.
                var entry = new SegmentEntry(this, a, null);
                if (index != Entries.Count)
                    Entries.Insert(index, entry);
                else
                    Entries.Add(entry);
                return entry;
            }

            /// <summary>
            /// Returns the first entry at or after column a, not only an exact match. It returns
            /// null when the list is null, empty or has nothing that far.
            /// </summary>
            internal SegmentEntry FindEntryFrom(int a)
            {
                if (Entries == null || Entries.Count == 0)
                    return null;

                var index = Entries.FindIndex(it => it.Start >= a);
                return index == -1 ? null : Entries[index];
            }

            /// <summary>
            /// Same search as FindEntryFrom, but returns the list index, or -1 when there is none.
            /// </summary>
            internal int IndexOfEntryFrom(int a)
            {
                if (Entries == null || Entries.Count == 0)
                    return -1;

                return Entries.FindIndex(it => it.Start >= a);
            }

            /// <summary>
            /// Builds a copy of c at column a and lets CopyEntry replace its contents with fresh
            /// element clones, a re-rendered formula, cloned links, edits and ranges. It only makes
            /// sure Entries exists and does not insert the entry; Repeat adds the result and sorts
            /// afterwards.
            /// </summary>
            internal SegmentEntry CreateEntry(int a, SegmentEntry c, RangeReference f, Dictionary<string, string> h)
            {
                if (Entries == null)
                    Entries = new List<SegmentEntry>(2);

                var entry = new SegmentEntry(this, a, c);
                Owner.CopyEntry(entry, c, f, h);
                return entry;
            }

            /// <summary>
            /// Removes every entry whose Start lies in [a, c]. For each one it removes its link
            /// elements from the document, deletes their relationships from the source part, drops
            /// its synchronizer edits and detaches its ranges. Example: starts 1, 3, 5, 8 with a =
            /// 2 and c = 5 gives first = 1 and last = 2, so the entries at 3 and 5 go.
            /// </summary>
            internal void RemoveEntryRange(int a, int c)
            {
                var first = IndexOfEntryFrom(a);
                if (first == -1)
                    return;

                // When c equals a and an entry sits at a, only that index is involved, which avoids
                // a second search.
                var last = c == a && Entries[first].Start == a ? first : Entries.FindLastIndex(it => it.Start <= c);

                for (var i = first; i <= last; i++)
                {
                    var entry = Entries[i];

                    if (entry.EntryRefs != null)
                    {
                        foreach (var reference in entry.EntryRefs)
                        {
                            reference.Element.Remove();
                            if (reference.Reference != null)
                                Owner.indexer.Relationships.RemoveRelationship(Owner.Source.Part, reference.Reference.Id);
                        }
                    }

                    if (entry.Edits != null)
                        Owner.synchronizer.RemoveEntries(entry.Edits);

                    if (entry.Ranges != null)
                    {
                        foreach (var range in entry.Ranges)
                            range.Detach();
                    }
                }

                // The list is cut only after the cleanup loop, so the indices used in that loop
                // stay valid.
                Entries.RemoveRange(first, last - first + 1);
            }

            /// <summary>
            /// Moves the whole row by a rows. Position and every edit and range move in the row
            /// direction only; Start is left alone because columns do not change.
            /// </summary>
            internal void Shift(int a, RangeReference c)
            {
                Position += a;

                if (Entries == null)
                    return;

                foreach (var entry in Entries)
                {
                    if (entry.Edits != null)
                    {
                        foreach (var edit in entry.Edits)
                            edit.Shift(a, 0);
                    }

                    if (entry.Ranges != null)
                    {
                        foreach (var range in entry.Ranges)
                            range.Shift(a, 0);
                    }
                }
            }

            /// <summary>
            /// Inserts c extra copies of the block described by a, each one a.ColumnSpan() further
            /// on. The node Name's numeric suffix and every entry after the block move by the whole
            /// offset. Example: a block of 2 with c = 3 gives an offset of 6. An entry at Start 5
            /// beyond the block moves to 11. The block's entries are copied to +2, +4 and +6.
            /// </summary>
            internal void Repeat(RangeReference a, int c)
            {
                var offset = a.ColumnSpan() * c;

                // Example: a name whose part after the colon is 4, with an offset of 6, is rebuilt
                // with 10 after the separator. Names without exactly one colon or without an
                // integer part are left as they are.
                if (Name != null)
                {
                    var parts = Name.Split(':');
                    int value;
                    if (parts.Length == 2 && int.TryParse(parts[1], out value))
                        Name = string.Concat(parts[0], StringTable.jbq(32), value + offset);
                }

                // With no entry at or after the block's first column there is nothing to move or
                // copy.
                var first = IndexOfEntryFrom(a.GetFirstColumn());
                if (first == -1)
                    return;

                // end becomes the index of the first entry past the block, or Count when the block
                // runs to the end of the row.
                var end = Entries.Count;
                for (var i = first; i < end; i++)
                {
                    if (Entries[i].Start > a.GetLastColumn())
                    {
                        end = i;
                        break;
                    }
                }

                // Entries past the block move first, so the copies appended below fill the gap
                // they leave instead of clashing with them.
                for (var i = end; i < Entries.Count; i++)
                {
                    var entry = Entries[i];
                    entry.Start += offset;

                    if (entry.Edits != null)
                    {
                        foreach (var edit in entry.Edits)
                            edit.Shift(0, offset);
                    }

                    if (entry.Ranges != null)
                    {
                        foreach (var range in entry.Ranges)
                            range.Shift(0, offset);
                    }
                }

                // first already points past the block, so the block holds no entries to copy.
                if (end == first)
                    return;

                // Copies are appended at the end of the list, so the indices first..end-1 still
                // point at the originals on every pass. The sort afterwards restores ascending
                // order.
                for (var copy = 0; copy < c; copy++)
                {
                    for (var i = first; i < end; i++)
                    {
                        var source = Entries[i];
                        Entries.Add(CreateEntry(source.Start + a.ColumnSpan() * (copy + 1), source, a, null));
                    }
                }

                Entries.Sort(ByStart);
            }

            /// <summary>
            /// Copies the row attributes from a, then walks a's entries by list index c..f, not by
            /// column. Each one gets a matching entry here at the same column; entries inside h's
            /// column span get a full CopyEntry, and the rest get only their Text.
            /// </summary>
            internal void CopyFrom(SegmentNode a, int c, int f, RangeReference h, Dictionary<string, string> i)
            {
                Owner.CopyAttributes(a, this);

                var entries = a.Entries;
                for (var l = c; l <= f; l++)
                {
                    var source = entries[l];

                    var target = GetOrAddEntry(source.Start);
                    if (source.Start >= h.GetFirstColumn() && source.Start <= h.GetLastColumn())
                        Owner.CopyEntry(target, source, h, i);
                    else
                        target.Text = source.Text;
                }
            }

            /// <summary>
            /// Like CopyFrom, but entries inside h's column span are skipped after GetOrAddEntry
            /// has already run. They are left as empty placeholders at those columns, while entries
            /// outside the span copy their Text.
            /// </summary>
            internal void CopyTextFrom(SegmentNode a, int c, int f, RangeReference h)
            {
                Owner.CopyAttributes(a, this);

                var entries = a.Entries;
                for (var j = c; j <= f; j++)
                {
                    var source = entries[j];

                    var target = GetOrAddEntry(source.Start);
                    if (source.Start >= h.GetFirstColumn() && source.Start <= h.GetLastColumn())
                        continue;

                    target.Text = source.Text;
                }
            }
        }

        /// <summary>
        /// Pairs a link element with the relationship it names. Reference is null when the element
        /// has no id attribute or the lookup found nothing.
        /// </summary>
        public class EntryReference
        {
            private readonly SegmentEntry entry;

            public readonly XElement Element;

            public readonly RelationshipCache.Relationship Reference;

            public EntryReference(SegmentEntry entry, XElement element, RelationshipCache.Relationship reference)
            {
                this.entry = entry;

                Element = element;

                Reference = reference;
            }

            /// <summary>
            /// Escapes the uri using the owner's shared buffer, then points the existing
            /// relationship of the source part at the new target.
            /// </summary>
            public void Update(string uri)
            {
                var owner = entry.GetOwnerNode().Owner;
                var target = PackageHelper.EscapeUri(uri, owner.buffer);
                owner.indexer.Relationships.SetRelationshipTarget(owner.Source.Part, Reference.Id, target);
            }
        }

        internal sealed partial class SegmentEntry
        {
            /// <summary>
            /// The owning row. Only Rebind changes it, and GetPosition reads its Position.
            /// </summary>
            private SegmentNode node;

            /// <summary>
            /// Column number of the cell, used for ordering within the row's Entries and turned
            /// back into a column name by WriteData.
            /// </summary>
            public int Start;

            public XElement ValueElement;

            public XElement InlineStringElement;

            public XElement FormulaElement;

            /// <summary>
            /// Set only by the PartBuilder constructor for cells with a formula element. It stays
            /// null when CreateField returned null and on entries made by copying.
            /// </summary>
            public FieldTemplate Field;

            public string Kind;

            public string Text;

            /// <summary>
            /// Copies made by the copy constructor or CopyEntry share this list and ChildElements
            /// with their source, so changing one list changes it for every copy.
            /// </summary>
            public List<XAttribute> AttributeList;

            public List<XElement> ChildElements;

            /// <summary>
            /// Synchronizer edits anchored at this cell. They move with the cell in Shift, Repeat
            /// and Rebind and are cloned by CopyEntry.
            /// </summary>
            public List<PartSynchronizer.SyncEntry> Edits;

            public List<PartRewriter.ShapeNode> Ranges;

            public List<EntryReference> EntryRefs;

            public PartLinkSet Part;

            /// <summary>
            /// Grows by exactly one slot in each AddTable call.
            /// </summary>
            public XmlFragment[] Tables;

            /// <summary>
            /// Parses a cell element. f is the ordinal fallback column, and h is the digit count of
            /// the row number. The reference attribute is split by dropping h trailing characters,
            /// so "AB12" in a row with h = 2 yields the column from its first two characters.
            /// </summary>
            internal SegmentEntry(SegmentNode a, XElement c, int f, int h)
            {
                node = a;
                Start = f;

                foreach (var attribute in c.Attributes())
                {
                    var name = attribute.Name;
                    var value = attribute.Value;

                    if (name == XmlNames.ReferenceAttribute)
                    {
                        Start = RangeReference.ColumnIndexOf(value, value.Length - h);
                        continue;
                    }

                    if (name == XmlNames.KindAttribute)
                    {
                        Kind = value;
                        continue;
                    }

                    if (name == XmlNames.XmlName07)
                    {
                        Text = value;
                        continue;
                    }

                    if (AttributeList == null)
                        AttributeList = new List<XAttribute>(2);

                    AttributeList.Add(attribute);
                }

                // The value, formula and inline-string children are kept apart because WriteData
                // writes them in its own order; any other child goes to ChildElements.
                foreach (var child in c.Elements())
                {
                    var name = child.Name;

                    if (name == XmlNames.Value)
                    {
                        ValueElement = child;
                        continue;
                    }

                    if (name == XmlNames.Formula)
                    {
                        FormulaElement = child;
                        continue;
                    }

                    if (name == XmlNames.InlineString)
                    {
                        InlineStringElement = child;
                        continue;
                    }

                    if (ChildElements == null)
                        ChildElements = new List<XElement>(2);

                    ChildElements.Add(child);
                }
            }

            private SegmentEntry(SegmentNode a, int c)
            {
                node = a;
                Start = c;
            }

            /// <summary>
            /// Copies another entry: Kind, Text and the shared attribute and child lists, plus deep
            /// copies of the three element children made through the XElement copy constructor.
            /// Field, Edits, Ranges, EntryRefs, Part and Tables are not copied.
            /// </summary>
            internal SegmentEntry(SegmentNode a, int c, SegmentEntry f)
                : this(a, c)
            {
                if (f == null)
                    return;

                Kind = f.Kind;

                Text = f.Text;

                AttributeList = f.AttributeList;

                if (f.ValueElement != null)
                    ValueElement = new XElement(f.ValueElement);

                if (f.InlineStringElement != null)
                    InlineStringElement = new XElement(f.InlineStringElement);

                if (f.FormulaElement != null)
                    FormulaElement = new XElement(f.FormulaElement);

                ChildElements = f.ChildElements;
            }

            /// <summary>
            /// Row comes from the owning node's Position and column from Start, so the result
            /// follows the cell when either changes.
            /// </summary>
            public RangeReference.CellPosition GetRange() { return new RangeReference.CellPosition(GetPosition(), Start); }

            [System.Runtime.CompilerServices.SpecialName]
            public int GetPosition() { return node.Position; }

            [System.Runtime.CompilerServices.SpecialName]
            public SegmentNode GetOwnerNode() { return node; }

            /// <summary>
            /// Looks up the relationship named by the link's id attribute in the source part. When
            /// the attribute is missing, the new reference carries a null relationship.
            /// </summary>
            internal void BindEntryRefs(XElement link)
            {
                var id = link.Attribute(PackageHelper.RelationshipName);

                if (EntryRefs == null)
                    EntryRefs = new List<EntryReference>(1);

                var owner = node.Owner;
                var relationship = id == null ? null : owner.indexer.Relationships.FindRelationship(owner.Source.Part, id.Value);

                EntryRefs.Add(new EntryReference(this, link, relationship));
            }

            internal void AddEdit(PartSynchronizer.SyncEntry edit)
            {
                if (Edits == null)
                    Edits = new List<PartSynchronizer.SyncEntry>(1);

                Edits.Add(edit);
            }

            internal void AddRange(PartRewriter.ShapeNode shape)
            {
                if (Ranges == null)
                    Ranges = new List<PartRewriter.ShapeNode>(1);

                Ranges.Add(shape);
            }

            internal void SetPart(PartLinkSet part) { Part = part; }

            /// <summary>
            /// Array.Resize adds one slot per call, so Tables always has one element per fragment
            /// added.
            /// </summary>
            internal void AddTable(XmlFragment table)
            {
                if (Tables == null)
                    Tables = new XmlFragment[1];
                else
                    System.Array.Resize(ref Tables, Tables.Length + 1);

                Tables[Tables.Length - 1] = table;
            }

            /// <summary>
            /// Column name followed by the row number, the same form WriteData writes as the cell
            /// reference.
            /// </summary>
            internal string Location() { return RangeReference.ColumnNameAt(Start) + GetPosition(); }

            /// <summary>
            /// Moves this entry into row a at the same column. It leaves the old row's list, then
            /// GetOrAddEntry reserves the sorted slot in a and this entry overwrites that slot, so
            /// an entry already at that column in a is dropped from the list. The row offset is
            /// taken before node changes, and edits and ranges shift by it.
            /// </summary>
            internal void Rebind(SegmentNode a, RangeReference c)
            {
                var offset = a.Position - GetPosition();

                node.Entries.Remove(this);

                var placeholder = a.GetOrAddEntry(Start);

                a.Entries[a.Entries.IndexOf(placeholder)] = this;

                node = a;

                if (Edits != null)
                {
                    foreach (var edit in Edits)
                        edit.Shift(offset, 0);
                }

                if (Ranges != null)
                {
                    foreach (var range in Ranges)
                        range.Shift(offset, 0);
                }
            }
        }

        /// <summary>
        /// Used by Repeat to re-sort a row's entries after copies are appended.
        /// </summary>
        private static readonly Comparison<SegmentEntry> ByStart = CompareByStart;

        public readonly PartDocument Source;

        private readonly PackageIndexer indexer;

        /// <summary>
        /// Receives each field that has targets through SyncAnchor in CreateField.
        /// </summary>
        private readonly PartIndex partIndex;

        /// <summary>
        /// Taken from the sheet builder's renderer; IsEmittable asks it whether any handler accepts
        /// a cell.
        /// </summary>
        private readonly PartRelationshipProcessor processor;

        /// <summary>
        /// May be null. Edits are attached only when it is non-null, so the entry-level code that
        /// uses it runs only for entries that have edits.
        /// </summary>
        private readonly PartSynchronizer synchronizer;

        /// <summary>
        /// One scratch builder shared by EscapeUri, every FieldTemplate and image parsing.
        /// </summary>
        private readonly StringBuilder buffer = new StringBuilder();

        public readonly List<PartRewriter> Sections;

        /// <summary>
        /// Rows in ascending Position, in the same order as the linked list; WriteData writes rows
        /// in this order.
        /// </summary>
        private readonly List<SegmentNode> nodes = new List<SegmentNode>(64);

        public readonly List<XElement> ExtraElements = new List<XElement>();

        private readonly XElement dataElement;

        /// <summary>
        /// Cloned link elements are appended here. Save removes the element when it ends up empty.
        /// </summary>
        private readonly XElement linksElement;

        private readonly XElement registryElement;

        /// <summary>
        /// The indexer's field list for this part, filled through CreateField; other parts' lists
        /// also receive fields from here.
        /// </summary>
        private readonly List<FieldTemplate> fields;

        /// <summary>
        /// Holds the last field seen for each label. An empty formula carrying a matching label
        /// attribute renders its text from that field.
        /// </summary>
        private readonly Dictionary<string, FieldTemplate> fieldsByLabel = new Dictionary<string, FieldTemplate>();

        /// <summary>
        /// Formula texts that produced a field with no targets and no link. A later formula with
        /// the same text and no cell attribute gets no field.
        /// </summary>
        internal readonly HashSet<string> SeenNames = new HashSet<string>();

        internal bool HasChanges;

        /// <summary>
        /// Scratch set cleared at each CreateField call, so a field is added at most once to each
        /// other part's list.
        /// </summary>
        private readonly HashSet<PackagePart> visitedParts = new HashSet<PackagePart>();

        public readonly SortableRegistry<PartLinkSet> Parts;

        private readonly SortableRegistry<XmlFragment> fragments;

        /// <summary>
        /// Starts as the indexer's list for this part and gets the candidates parsed in the
        /// constructor. Any entry forces Save to rewrite the part.
        /// </summary>
        private readonly List<ResponsiveImage> images;

        private readonly Func<string, PackagePart> partByTarget;

        private readonly Func<Uri, string> idForUri;

        private readonly Func<string, bool> idFilter;

        /// <summary>
        /// True when some formula cell also had a value element that the constructor dropped; Save
        /// then rewrites the part even with no other change.
        /// </summary>
        private readonly bool hadValueElements;

        private readonly bool hasChangedLinks;

        /// <summary>
        /// Last row found or matched. Lookups that move forward start from here instead of scanning
        /// from the first row.
        /// </summary>
        private SegmentNode cursor;

        /// <summary>
        /// Cache for CreateField: when the next field's owner position falls in the same link set,
        /// the Find call is skipped.
        /// </summary>
        private PartLinkSet lastLinkSet;

        /// <summary>
        /// Set through SetMode; any non-zero value forces Save to rewrite the part.
        /// </summary>
        private int mode;

        /// <summary>
        /// hasChangedLinks, computed once at construction, gives a quick null; otherwise the
        /// current sorted parts are checked again. The result is null or the non-empty subset whose
        /// links changed.
        /// </summary>
        public List<PartLinkSet> GetMatchingParts()
        {
            if (!hasChangedLinks)
                return null;

            var sorted = Parts.GetSorted();
            if (!sorted.Exists(it => it.HasChangedLinks()))
                return null;

            return sorted.FindAll(it => it.HasChangedLinks());
        }

        /// <summary>
        /// The field list, fragments and images are fetched before rows are read, because
        /// CreateField and LinkEntries use them. Links, edits and shapes are attached only after
        /// all rows exist, so GetOrCreateNode can splice in rows that had no element.
        /// </summary>
        public PartBuilder(PartDocument a, PackageIndexer c, PartIndex f, SheetBuilder h, PartSynchronizer i, List<PartRewriter> j, SortableRegistry<PartLinkSet> l)
        {
            Source = a;

            indexer = c;
            partByTarget = c.GetPartByTarget;
            idForUri = c.GetIdForUri;
            idFilter = c.IdGenerator.IsNameReserved;

            partIndex = f;

            synchronizer = i;

            Sections = j;

            processor = h.Renderer;

            Parts = l;

            fields = c.GetHyperlinks(a.Part);
            fragments = indexer.GetFragments(a.Part);
            images = indexer.GetBookmarks(a.Part);

            var root = a.Document.Root;

            dataElement = root.Element(XmlNames.SheetData);
            hasChangedLinks = l.GetSorted().Exists(it => it.HasChangedLinks());

            var linkSets = GetMatchingParts();

            if (dataElement != null)
            {
                // Running average of cells per row, used to size the next row's list. Example: 4
                // followed by a row of 10 cells gives (10 + 4) / 2 = 7.
                var capacity = 4;
                SegmentNode previous = null;
                foreach (var rowElement in dataElement.Elements())
                {
                    // Count + 1 is only the fallback row number for a row element without a
                    // reference attribute.
                    var node = new SegmentNode(this, rowElement, nodes.Count + 1);
                    if (previous != null)
                        previous.NextNode = node;

                    node.PreviousNode = previous;
                    previous = node;

                    nodes.Add(node);

                    if (rowElement.HasElements)
                    {
                        node.Entries = new List<SegmentEntry>(capacity);

                        // The digit count lets each cell constructor split its reference into
                        // column letters and row digits.
                        var digits = CountDigits(node.Position);

                        foreach (var cellElement in rowElement.Elements())
                        {
                            var entry = new SegmentEntry(node, cellElement, node.Entries.Count + 1, digits);
                            // A cell with a formula element becomes a field. Its ValueElement is
                            // dropped here. hadValueElements records that one existed, so Save
                            // does not skip the rewrite.
                            if (entry.FormulaElement != null)
                            {
                                entry.Field = CreateField(entry, linkSets);
                                hadValueElements = hadValueElements || entry.ValueElement != null;
                                entry.ValueElement = null;
                            }
                            node.Entries.Add(entry);
                        }

                        // Runs once the row's cells are all in, because its loops rely on the
                        // complete sorted list.
                        LinkEntries(node);

                        capacity = (node.Entries.Count + capacity) / 2;
                    }
                }
            }

            linksElement = root.Element(XmlNames.Links);
            if (linksElement != null)
            {
                foreach (var link in linksElement.Elements(XmlNames.Link))
                {
                    // Links missing either the cell attribute or the id attribute are skipped. For
                    // the others, the row and cell are created if the data had none there.
                    var cell = link.Attribute(StringTable.jbq(4474));
                    var id = link.Attribute(PackageHelper.RelationshipName);
                    if (cell == null || id == null)
                        continue;

                    var position = RangeReference.ParseCell(cell.Value);
                    var node = GetOrCreateNode(position.Row, null);
                    var entry = node.GetOrAddEntry(position.Column);
                    entry.BindEntryRefs(link);
                }
            }

            // Without a synchronizer there are no edits to attach.
            if (i != null)
            {
                foreach (var edit in i.GetEntries())
                {
                    var position = edit.Position;
                    var node = GetOrCreateNode(position.Row, null);
                    var entry = node.GetOrAddEntry(position.Column);
                    entry.AddEdit(edit);
                }
            }

            // Every shape of every section is attached to its cell, creating the row and cell when
            // needed.
            foreach (var section in Sections)
            foreach (var shape in section.GetNodes())
            {
                var position = shape.Position;
                var node = GetOrCreateNode(position.Row, null);
                var entry = node.GetOrAddEntry(position.Column);
                entry.AddRange(shape);
            }

            registryElement = root.Element(XmlNames.XmlName15);
            // Each candidate element may add images; ToList takes a snapshot of the elements
            // before parsing.
            foreach (var candidate in root.Elements(XmlNames.XmlName36).ToList())
                images.AddRange(ResponsiveImage.ParseCandidates(candidate, Source.Part, buffer));

            var extra = root.Element(XmlNames.XmlName09);
            if (extra != null)
                ExtraElements.AddRange(extra.Elements());
        }

        /// <summary>
        /// Both return null when there are no rows.
        /// </summary>
        public SegmentNode GetFirstNode() { return nodes.Count <= 0 ? null : nodes[0]; }
        public SegmentNode GetLastNode() { return nodes.Count <= 0 ? null : nodes[nodes.Count - 1]; }

        /// <summary>
        /// Removes the last list entry with a's Position and unlinks a from its neighbours. a's own
        /// links are left as they were, so Resolve can still step to a.PreviousNode afterwards.
        /// </summary>
        private void RemoveNode(SegmentNode a)
        {
            var position = a.Position;
            var index = nodes.FindLastIndex(it => it.Position == position);
            nodes.RemoveAt(index);

            if (a.PreviousNode != null)
                a.PreviousNode.NextNode = a.NextNode;

            if (a.NextNode != null)
                a.NextNode.PreviousNode = a.PreviousNode;
        }

        /// <summary>
        /// Digit count of a row number. Example: 999 gives 3 and 1000 gives 4; any value below 10,
        /// zero and negatives included, gives 1.
        /// </summary>
        private static int CountDigits(int a)
        {
            if (a < 10) return 1;
            if (a < 100) return 2;
            if (a < 1000) return 3;
            if (a < 10000) return 4;
            if (a < 100000) return 5;
            if (a < 1000000) return 6;
            if (a < 10000000) return 7;
            if (a < 100000000) return 8;
            if (a < 1000000000) return 9;

            return 10;
        }

        /// <summary>
        /// Both sorted lists are assumed to be ordered by first row: a part starting below this row
        /// ends the part loop, and a fragment starting below it ends the method. Inside, cells
        /// before a range are skipped and the scan stops at the first cell past it. A cell covered
        /// by several parts keeps the last one; tables accumulate.
        /// </summary>
        private void LinkEntries(SegmentNode a)
        {
            var row = a.Position;

            foreach (var part in Parts.GetSorted())
            {
                var range = part.Relations;

                if (range.GetFirstRow() > row)
                    break;

                if (range.GetLastRow() < row)
                    continue;

                foreach (var entry in a.Entries)
                {
                    if (range.GetFirstColumn() > entry.Start)
                        continue;

                    if (range.GetLastColumn() < entry.Start)
                        break;

                    entry.SetPart(part);
                }
            }

            foreach (var fragment in fragments.GetSorted())
            {
                var target = fragment.Target;

                if (target.GetFirstRow() > row)
                    return;

                if (target.GetLastRow() < row)
                    continue;

                foreach (var entry in a.Entries)
                {
                    if (target.GetFirstColumn() > entry.Start)
                        continue;

                    if (target.GetLastColumn() < entry.Start)
                        break;

                    entry.AddTable(fragment);
                }
            }
        }

        /// <summary>
        /// c and f are list indices into a.Entries. Nothing happens when the row is outside the
        /// part's rows, and the loop stops at the first cell past the part's last column.
        /// </summary>
        public void AssignPartToRange(SegmentNode a, int c, int f, PartLinkSet h)
        {
            var row = a.Position;

            var range = h.Relations;

            if (range.GetFirstRow() > row || range.GetLastRow() < row)
                return;

            for (var p = c; p <= f; p++)
            {
                var entry = a.Entries[p];

                if (range.GetFirstColumn() > entry.Start)
                    continue;

                if (range.GetLastColumn() < entry.Start)
                    return;

                entry.SetPart(h);
            }
        }

        /// <summary>
        /// Same walk as AssignPartToRange, but the fragment is appended to each covered cell's
        /// Tables.
        /// </summary>
        public void AssignTableToRange(SegmentNode a, int c, int f, XmlFragment h)
        {
            var row = a.Position;

            var range = h.Target;

            if (range.GetFirstRow() > row || range.GetLastRow() < row)
                return;

            for (var p = c; p <= f; p++)
            {
                var entry = a.Entries[p];

                if (range.GetFirstColumn() > entry.Start)
                    continue;

                if (range.GetLastColumn() < entry.Start)
                    return;

                entry.AddTable(h);
            }
        }

        /// <summary>
        /// Returns the row at a, or otherwise the first row after a, or null. From the cursor it
        /// walks forward; if the walk runs off the end the cursor stays where it was. Example: rows
        /// 2, 5, 9, cursor at 5, a = 7 returns 9 and moves the cursor there. When a lies before the
        /// cursor, the list is scanned from the start.
        /// </summary>
        public SegmentNode FindNodeByPosition(int a)
        {
            if (cursor != null && cursor.Position == a)
                return cursor;

            if (cursor != null && cursor.Position <= a)
            {
                var node = cursor;
                while (node != null && node.Position < a)
                    node = node.NextNode;

                cursor = node ?? cursor;
                return node;
            }

            for (var c = 0; c < nodes.Count; c++)
            {
                var node = nodes[c];

                if (node.Position < a)
                    continue;

                cursor = node;
                return node;
            }

            return null;
        }

        /// <summary>
        /// Exact match only. It walks from the hint toward c and returns null if that walk stops on
        /// another position. Without a hint it uses FindNodeByPosition and keeps the result only
        /// when it sits exactly at c.
        /// </summary>
        public SegmentNode FindNodeNear(SegmentNode a, int c)
        {
            if (a == null)
            {
                a = FindNodeByPosition(c);
                return a != null && a.Position == c ? a : null;
            }

            if (a.Position > c)
            {
                while (c < a.Position && a.PreviousNode != null)
                    a = a.PreviousNode;
            }
            else
            {
                while (c > a.Position && a.NextNode != null)
                    a = a.NextNode;
            }

            return a.Position == c ? a : null;
        }

        /// <summary>
        /// Searches the list from the end, which is cheap when rows are requested in rising order.
        /// When a is missing, found is left on the last node below a or, if none is below, on the
        /// first node. Example: rows 2, 5, 9 with a = 7 links the new row between 5 and 9 at index
        /// 2; with a = 1 the index ends at -1 and the row goes in at 0 before 2.
        /// </summary>
        public SegmentNode GetOrCreateNode(int a, SegmentNode c)
        {
            if (cursor != null && cursor.Position == a)
                return cursor;

            SegmentNode found = null;
            var index = nodes.Count - 1;
            for (; index >= 0; index--)
            {
                found = nodes[index];
                if (found.Position == a)
                {
                    cursor = found;
                    return found;
                }

                if (found.Position < a)
                    break;
            }

            var previous = found != null && found.Position < a ? found : null;
            var next = previous != null ? previous.NextNode : found;

            var node = new SegmentNode(this, a, previous, next);

            // The template row's attributes are copied. CopyAttributes also gives the new row an
            // empty cell list when the template has cells.
            if (c != null)
                CopyAttributes(c, node);

            if (next != null)
                nodes.Insert(index + 1, node);
            else
                nodes.Add(node);

            return node;
        }

        /// <summary>
        /// Walks from a toward c. Example: rows 2, 5, 9 from 2 with c = 5 gives (2, 5), and with c
        /// = 7 it passes 5, stops at 9 and gives (5, null). Starting on c gives (a, a), and running
        /// off the end gives (last node, null).
        /// </summary>
        public NeighborPair FindNeighbors(SegmentNode a, int c)
        {
            var position = a.Position;

            var ascending = position < c;

            var last = a;

            while (true)
            {
                if (ascending ? position >= c : position <= c)
                    return position == c ? new NeighborPair(last, a) : new NeighborPair(last);

                last = a;
                a = ascending ? a.NextNode : a.PreviousNode;
                if (a == null)
                    return new NeighborPair(last);

                position = a.Position;
            }
        }

        /// <summary>
        /// Copies the scalar fields and shares the leftover-attribute list. It copies no cells: c
        /// gets an empty list sized to a's count only when a has cells and c has no list yet.
        /// </summary>
        private void CopyAttributes(SegmentNode a, SegmentNode c)
        {
            c.Name = a.Name;
            c.Type = a.Type;
            c.Attribute21 = a.Attribute21;
            c.Attribute19 = a.Attribute19;
            c.Attribute20 = a.Attribute20;
            c.Attribute28 = a.Attribute28;
            c.Attribute27 = a.Attribute27;
            c.Attribute23 = a.Attribute23;
            c.Attribute24 = a.Attribute24;
            c.Attribute25 = a.Attribute25;
            c.Label = a.Label;
            c.Attributes = a.Attributes;

            if (a.Entries == null || a.Entries.Count <= 0 || c.Entries != null)
                return;

            c.Entries = new List<SegmentEntry>(a.Entries.Count);
        }

        /// <summary>
        /// Copies a's cells that lie within c's column span into h. They are appended in a's order,
        /// not through GetOrAddEntry, so h's list is expected to be empty beforehand.
        /// </summary>
        private void CopyNode(SegmentNode a, RangeReference c, Dictionary<string, string> f, SegmentNode h)
        {
            CopyAttributes(a, h);
            if (a.Entries == null || a.Entries.Count == 0)
                return;

            foreach (var source in a.Entries)
            {
                if (source.Start < c.GetFirstColumn())
                    continue;
                if (source.Start > c.GetLastColumn())
                    break;

                var entry = new SegmentEntry(h, source.Start, source);
                CopyEntry(entry, source, c, f);
                h.Entries.Add(entry);
            }
        }

        /// <summary>
        /// Links a new row after the current last row, so nodes must not be empty, and a should
        /// exceed the last Position for the order to hold.
        /// </summary>
        public SegmentNode AppendNode(int a, SegmentNode c, RangeReference f, Dictionary<string, string> h)
        {
            var node = new SegmentNode(this, a, nodes[nodes.Count - 1], null);
            CopyNode(c, f, h, node);
            nodes.Add(node);
            return node;
        }

        /// <summary>
        /// Resolves the formula text and builds the field. It then tries to attach the field to the
        /// link set that contains its owner position. A field with targets marks the builder
        /// changed, joins this part's list and every other targeted part's list once, and is synced
        /// with the part index. A field with no targets and no link records its text in SeenNames.
        /// </summary>
        public FieldTemplate CreateField(SegmentEntry a, List<PartLinkSet> c)
        {
            var element = a.FormulaElement;
            var text = element.Value;
            // An empty formula carrying a known label takes its text from that labelled field
            // rendered at this cell. The label attribute is removed, and so is the kind attribute
            // when it holds one specific value.
            if (text == string.Empty)
            {
                var labelAttribute = element.Attribute(StringTable.jbq(10286));
                FieldTemplate labeled;
                if (labelAttribute != null && fieldsByLabel.TryGetValue(labelAttribute.Value, out labeled))
                {
                    text = labeled.RenderRange(a.GetPosition(), a.Start);
                    labelAttribute.Remove();

                    var kind = element.Attribute(XmlNames.KindAttribute);
                    if (kind != null && kind.Value == StringTable.jbq(27718))
                        kind.Remove();

                    element.Value = text;
                }
            }

            // Returning null leaves the entry without a field. WriteData then has nothing to
            // commit for it, and its formula element is written as it is.
            if (SeenNames.Contains(text) && element.Attribute(StringTable.jbq(4474)) == null)
                return null;

            var field = new FieldTemplate(element, text, a, partByTarget, idForUri, Source.Part, idFilter, buffer);
            if (field.label != null)
                fieldsByLabel[field.label] = field;

            var linked = false;
            if (c != null && c.Count > 0)
            {
                var owner = field.OwnerKind();
                if (owner.HasValue)
                {
                    if (lastLinkSet == null || !lastLinkSet.Relations.ContainsPosition(owner.Value))
                        lastLinkSet = c.Find(t => t.Relations.ContainsPosition(owner.Value));

                    if (lastLinkSet != null && lastLinkSet.ApplyLink(field))
                    {
                        linked = true;
                        // A linked field is added here, so the branch below does not add it a
                        // second time.
                        fields.Add(field);
                    }
                }
            }

            if (field.HasTargets)
            {
                HasChanges = true;

                if (!linked)
                    fields.Add(field);

                partIndex.SyncAnchor(field);

                visitedParts.Clear();

                if (linked)
                    visitedParts.Add(Source.Part);

                foreach (var target in field.targets)
                {
                    if (target.SheetPart == Source.Part)
                        continue;

                    if (visitedParts.Add(target.SheetPart))
                        indexer.GetHyperlinks(target.SheetPart).Add(field);
                }
            }
            else
            {
                if (!linked)
                    SeenNames.Add(text);
            }

            return field;
        }

        /// <summary>
        /// Two kinds are always emittable. Any other kind is emittable only when c is true and a
        /// renderer handler accepts this cell's row and column.
        /// </summary>
        public bool IsEmittable(SegmentEntry a, bool c)
        {
            if (a.Kind == StringTable.jbq(27734) || a.Kind == StringTable.jbq(27740))
                return true;

            if (!c)
                return false;

            return processor.AnyHandlerAccepts(Source.Part, new RangeReference.CellPosition(a.GetPosition(), a.Start));
        }

        private static List<PartRewriter.ShapeNode> DuplicateRanges(List<PartRewriter.ShapeNode> a, int c, int f)
        {
            var copies = new List<PartRewriter.ShapeNode>(a.Count);
            foreach (var range in a)
                copies.Add(range.Duplicate(c, f));

            return copies;
        }

        /// <summary>
        /// Deep-copies each link element and appends the copy to linksElement, so it is saved. When
        /// the source named a relationship, the copy gets a new id, made of a string-table prefix
        /// and 24 characters from index 4 of the GUID text after the replace, and the relationship
        /// is cloned under that id. WriteData sets the copy's cell attribute later.
        /// </summary>
        private List<EntryReference> CloneEntryRefs(SegmentEntry a, List<EntryReference> c)
        {
            var copies = new List<EntryReference>(c.Count);

            var relationships = indexer.Relationships;

            foreach (var source in c)
            {
                var element = new XElement(source.Element);

                var relationship = source.Reference;

                RelationshipCache.Relationship clone = null;
                if (relationship != null)
                {
                    var id = StringTable.jbq(27750) + Guid.NewGuid().ToString().Replace(StringTable.jbq(11828), string.Empty).Substring(4, 24);
                    element.SetAttributeValue(PackageHelper.RelationshipName, id);
                    clone = relationships.Clone(Source.Part, relationship, id);
                }

                var copy = new EntryReference(a, element, clone);
                linksElement.Add(element);

                copies.Add(copy);
            }

            return copies;
        }

        /// <summary>
        /// Overwrites a with a copy of c. The element children are deep-copied and the attribute
        /// and child lists are shared. The formula is re-rendered for the move: example, from row 3
        /// column 2 to row 3 column 5 gives rowOffset 0 and columnOffset 3, so RenderSegment(f, 3)
        /// is used; any row change uses RenderPart with the row offset and the map h. a.Field is
        /// left as it was.
        /// </summary>
        private void CopyEntry(SegmentEntry a, SegmentEntry c, RangeReference f, Dictionary<string, string> h)
        {
            if (c == null)
                return;

            int columnOffset = a.Start - c.Start;
            int rowOffset = a.GetPosition() - c.GetPosition();

            a.Text = c.Text;

            a.Kind = c.Kind;

            a.AttributeList = c.AttributeList;

            a.ValueElement = c.ValueElement != null ? new XElement(c.ValueElement) : null;

            a.InlineStringElement = c.InlineStringElement != null ? new XElement(c.InlineStringElement) : null;

            a.FormulaElement = c.FormulaElement != null ? new XElement(c.FormulaElement) : null;

            if (c.Field != null)
            {
                if (rowOffset == 0)
                    a.FormulaElement.Value = c.Field.RenderSegment(f, columnOffset);
                else
                    a.FormulaElement.Value = c.Field.RenderPart(f, rowOffset, h);

                // Fields marked matchesOwner get the formula element's cell attribute set to the
                // target cell's location.
                if (c.Field.matchesOwner)
                    a.FormulaElement.SetAttributeValue(StringTable.jbq(4474), a.Location());
            }

            a.ChildElements = c.ChildElements;

            a.EntryRefs = c.EntryRefs != null ? CloneEntryRefs(a, c.EntryRefs) : null;

            a.Edits = c.Edits != null ? synchronizer.CloneEntries(c.Edits, columnOffset, rowOffset) : null;

            a.Ranges = c.Ranges != null ? DuplicateRanges(c.Ranges, columnOffset, rowOffset) : null;
        }

        /// <summary>
        /// Moves rows from h back down to f by i rows, limited to a's column span. The walk starts
        /// at the row at or just below h and follows PreviousNode until it passes below f.
        /// </summary>
        internal void Resolve(RangeReference a, SegmentNode c, int f, int h, int i)
        {
            var pair = FindNeighbors(c, h);
            var start = pair.Next ?? pair.Previous;
            if (start == null)
                return;

            // When the nearest node found lies above h, the walk steps back one so it starts
            // inside the range.
            if (start.Position > h && start.PreviousNode != null)
                start = start.PreviousNode;

            // wholeRows stays true only if every row from start down to f has no cells, or has all
            // its cells inside a's span. Example: a covering columns 2..4 keeps it true for a row
            // with cells at 2 and 3, but a cell at 6 makes it false. Whole rows then move by
            // Shift; otherwise only the cells in the span are rebound to target rows.
            var wholeRows = true;
            for (var node = start; wholeRows && node != null && node.Position >= f; node = node.PreviousNode)
            {
                var entries = node.Entries;
                wholeRows = entries == null
                            || entries.Count == 0
                            || (a.GetFirstColumn() <= entries[0].Start && a.GetLastColumn() >= entries[entries.Count - 1].Start);
            }

            var current = start;
            while (current != null && current.Position >= f)
            {
                // A row whose target would pass 1048576 throws if it has cells and is removed if
                // it is empty.
                if (current.Position + i > 1048576)
                {
                    if (current.Entries != null && current.Entries.Count > 0)
                        throw new ApplicationException(StringTable.jbq(27760));

                    if (current.NextNode != null)
                    {
                        current.NextNode = current.NextNode.NextNode;
                        if (current.NextNode != null)
                            current.NextNode.PreviousNode = current;
                    }

                    RemoveNode(current);
                    // RemoveNode leaves current.PreviousNode intact, so the walk continues from
                    // it.
                    current = current.PreviousNode;
                    continue;
                }

                if (wholeRows)
                    current.Shift(i, a);
                else
                {
                    // The target row gets the source row's attributes. Cells in the span are taken
                    // from the highest column down, because Rebind removes each one from this list
                    // and the lower indices stay valid.
                    var target = GetOrCreateNode(current.Position + i, current);
                    CopyAttributes(current, target);

                    var entries = current.Entries;
                    if (entries != null)
                    {
                        for (var index = entries.FindLastIndex(it => it.Start <= a.GetLastColumn()); index >= 0; index--)
                        {
                            var entry = entries[index];
                            if (entry.Start < a.GetFirstColumn())
                                break;

                            entry.Rebind(target, a);
                        }
                    }
                }

                current = current.PreviousNode;
            }
        }

        internal void SetMode(int a) { mode = a; }

        /// <summary>
        /// When nothing changed (mode 0, no dropped value elements, no changed field on this part,
        /// no images) the part is left untouched.
        /// </summary>
        internal void Save(CancellationToken a)
        {
            // Link sets are flushed before the early return, so this happens even when the part
            // itself is not rewritten.
            foreach (var part in Parts.GetSorted())
                part.Flush();

            var sourcePart = Source.Part;

            if (mode == 0
                && !hadValueElements
                && !fields.Exists(it => it.IsChanged() && it.part == sourcePart)
                && images.Count == 0)
                return;

            var document = Source.Document;

            if (linksElement != null && !linksElement.HasElements)
                linksElement.Remove();

            // Sections and the synchronizer save their own changes before this part is written.
            foreach (var section in Sections)
                section.SaveChanges(a);

            if (synchronizer != null)
                synchronizer.Flush(a);

            // The count attribute becomes the number of parts. Children whose id names no known
            // part are removed, and one child is appended for each part that lacks one. ToList
            // takes a snapshot, so removing children does not disturb the loop.
            if (registryElement != null)
            {
                registryElement.SetAttributeValue(StringTable.jbq(4460), Parts.GetCount());

                var existing = new Dictionary<string, XElement>();
                foreach (var element in registryElement.Elements(XmlNames.XmlName16).ToList())
                {
                    var id = element.Attribute(PackageHelper.RelationshipName);
                    if (id == null)
                        continue;

                    if (Parts.Find(id.Value) != null)
                        existing[id.Value] = element;
                    else
                        element.Remove();
                }

                foreach (var part in Parts.GetSorted())
                {
                    if (existing.ContainsKey(part.PartName))
                        continue;

                    registryElement.Add(new XElement(XmlNames.XmlName16, new XAttribute(PackageHelper.RelationshipName, part.PartName)));
                }
            }

            // Only runs with the option on and at least one field. It ensures a container holding
            // a matching child and sets that child's reference attribute. A new container goes
            // right after the anchor element when there is one, otherwise at the end of the root.
            if (indexer.Options.FormulaWarnings && fields.Count > 0)
            {
                string reference;
                var dimension = document.Root.Element(XmlNames.Dimension);
                if (dimension != null && dimension.Attribute(StringTable.jbq(4474)) != null)
                    reference = dimension.Attribute(StringTable.jbq(4474)).Value;
                else
                {
                    // Without an explicit dimension, the reference is built from the largest
                    // last-cell column and the last node's Position, or row 1 when there is no
                    // node.
                    var lastColumn = 0;
                    foreach (var node in nodes)
                    {
                        if (node.Entries == null || node.Entries.Count == 0)
                            continue;

                        var last = node.Entries[node.Entries.Count - 1];
                        if (last.Start > lastColumn)
                            lastColumn = last.Start;
                    }

                    reference = string.Concat(StringTable.jbq(27994), RangeReference.ColumnNameAt(lastColumn), GetLastNode() == null ? 1 : GetLastNode().Position);
                }

                var container = document.Root.Element(XmlNames.XmlName63);
                if (container == null)
                {
                    container = new XElement(XmlNames.XmlName63);
                    var anchor = document.Root.Element(XmlNames.XmlName65);
                    if (anchor == null)
                        document.Root.Add(container);
                    else
                        anchor.AddAfterSelf(container);
                }

                var target = container.Elements().FirstOrDefault(IsMatchingReference);
                if (target == null)
                {
                    target = new XElement(XmlNames.XmlName64);
                    target.SetAttributeValue(StringTable.jbq(28004), StringTable.jbq(13682));
                    container.Add(target);
                }

                target.SetAttributeValue(StringTable.jbq(13140), reference);
            }

            a.ThrowIfCancellationRequested();

            // The document is written into a buffer first and copied to the part stream only after
            // the writer has finished. A cancellation thrown while writing therefore leaves the
            // part's stream unopened.
            using (var output = new SeekableBuffer())
            {
                using (var writer = XmlWriter.Create(output, PackageHelper.WriterSettings))
                {
                    writer.WriteStartDocument();

                    var root = document.Root;
                    writer.WriteStartElement(root.Name.LocalName, root.Name.NamespaceName);

                    foreach (var attribute in root.Attributes())
                        writer.WriteAttributeString(attribute.Name.LocalName, attribute.Name.NamespaceName, attribute.Value);

                    // Root children are written in document order, and the data element is rebuilt
                    // from the model by WriteData. Only the model's rows and cells reach the
                    // output, not the original row elements.
                    foreach (var element in root.Elements())
                    {
                        if (element.Name == XmlNames.SheetData)
                            WriteData(writer);
                        else
                            element.WriteTo(writer);
                    }

                    a.ThrowIfCancellationRequested();

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                using (var stream = sourcePart.GetStream(FileMode.Create, FileAccess.Write))
                    output.WriteTo(stream);
            }
        }

        /// <summary>
        /// Writes one row element per node in list order, with Position as its reference. Each
        /// cell's reference is its column name followed by the row number, so rows and cells moved
        /// in the model come out renumbered.
        /// </summary>
        private void WriteData(XmlWriter a)
        {
            a.WriteStartElement(dataElement.Name.LocalName, dataElement.Name.NamespaceName);

            foreach (var attribute in dataElement.Attributes())
                a.WriteAttributeString(attribute.Name.LocalName, attribute.Name.NamespaceName, attribute.Value);

            foreach (var node in nodes)
            {
                a.WriteStartElement(XmlNames.Row.LocalName, XmlNames.Row.NamespaceName);

                var row = node.Position.ToString();
                a.WriteAttributeString(XmlNames.ReferenceAttribute.LocalName, XmlNames.ReferenceAttribute.NamespaceName, row);

                PackageHelper.WriteOptionalAttribute(a, node.Name, XmlNames.XmlName22);
                PackageHelper.WriteOptionalAttribute(a, node.Type, XmlNames.XmlName07);
                PackageHelper.WriteOptionalAttribute(a, node.Attribute21, XmlNames.XmlName21);
                PackageHelper.WriteOptionalAttribute(a, node.Attribute19, XmlNames.XmlName19);
                PackageHelper.WriteOptionalAttribute(a, node.Attribute20, XmlNames.XmlName20);
                PackageHelper.WriteOptionalAttribute(a, node.Attribute28, XmlNames.XmlName28);
                PackageHelper.WriteOptionalAttribute(a, node.Attribute27, XmlNames.XmlName27);
                PackageHelper.WriteOptionalAttribute(a, node.Attribute23, XmlNames.XmlName23);
                PackageHelper.WriteOptionalAttribute(a, node.Attribute24, XmlNames.XmlName24);
                PackageHelper.WriteOptionalAttribute(a, node.Attribute25, XmlNames.XmlName25);
                PackageHelper.WriteOptionalAttribute(a, node.Label, XmlNames.XmlName26);

                // Leftover attributes are written after the named ones, in their stored order.
                if (node.Attributes != null)
                {
                    foreach (var attribute in node.Attributes)
                        PackageHelper.WriteOptionalAttribute(a, attribute.Value, attribute.Name);
                }

                if (node.Entries != null)
                {
                    foreach (var entry in node.Entries)
                    {
                        a.WriteStartElement(XmlNames.Cell.LocalName, XmlNames.Cell.NamespaceName);

                        a.WriteStartAttribute(XmlNames.ReferenceAttribute.LocalName, XmlNames.ReferenceAttribute.NamespaceName);
                        a.WriteRaw(RangeReference.ColumnNameAt(entry.Start));
                        a.WriteRaw(row);
                        a.WriteEndAttribute();

                        PackageHelper.WriteOptionalAttribute(a, entry.Text, XmlNames.XmlName07);
                        PackageHelper.WriteOptionalAttribute(a, entry.Kind, XmlNames.KindAttribute);

                        if (entry.AttributeList != null)
                        {
                            foreach (var attribute in entry.AttributeList)
                                PackageHelper.WriteOptionalAttribute(a, attribute.Value, attribute.Name);
                        }

                        PackageHelper.WriteOptionalElement(a, entry.InlineStringElement);

                        // The field commits its value into FormulaElement before that element is
                        // written.
                        if (entry.Field != null)
                            entry.Field.Commit(false);

                        PackageHelper.WriteOptionalElement(a, entry.FormulaElement);
                        // ValueElement is written only for cells without a formula element.
                        PackageHelper.WriteOptionalElement(a, entry.FormulaElement == null ? entry.ValueElement : null);

                        if (entry.ChildElements != null)
                        {
                            foreach (var child in entry.ChildElements)
                                child.WriteTo(a);
                        }

                        a.WriteEndElement();

                        // After the cell is written, its link elements take the cell's current
                        // reference. The change reaches the output only if the links element comes
                        // after the data element among the root's children.
                        if (entry.EntryRefs != null)
                        {
                            var reference = RangeReference.ColumnNameAt(entry.Start) + row;
                            foreach (var entryRef in entry.EntryRefs)
                                entryRef.Element.SetAttributeValue(StringTable.jbq(4474), reference);
                        }
                    }
                }

                a.WriteEndElement();
                // Each row is flushed to the buffer once it is complete.
                a.Flush();
            }

            a.WriteEndElement();
        }

        /// <summary>
        /// Matches the warning child that Save reuses: two attributes with fixed string-table
        /// values and a reference attribute starting with the same prefix that Save uses when it
        /// builds a reference.
        /// </summary>
        private static bool IsMatchingReference(XElement a)
        {
            return a.Attribute(StringTable.jbq(28004)) != null
                   && a.Attribute(StringTable.jbq(28004)).Value == StringTable.jbq(13682)
                   && a.Attribute(StringTable.jbq(13140)) != null
                   && a.Attribute(StringTable.jbq(13140)).Value.StartsWith(StringTable.jbq(27994));
        }

        /// <summary>
        /// Orders entries by ascending Start. Example: starts 3 and 5 give -2, so 3 sorts first.
        /// </summary>
        private static int CompareByStart(SegmentEntry a, SegmentEntry c)
        {
            return a.Start - c.Start;
        }
    }
}
