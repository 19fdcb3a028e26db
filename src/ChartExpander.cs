/*
 * Keeps a chart part's XML in step with a workbook whose tagged ranges grow when collections are
 * bound. At construction it indexes each row element that carries a reference value and a template
 * child, keyed by the tag ranges that lie before it. SetKeyedValue writes values into those rows'
 * slots in call order. ExpandRows resizes the workbook, regroups its entries, moves or grows row
 * references and clones slot children and repeated blocks. WriteParts renames some rows that
 * received only numeric or null values, then saves, but only after SetKeyedValue or a successful
 * ExpandRows has run.
 */
namespace Templating
{
    using ELVIVEX.Templater;

    using System;
	using System.Collections.Generic;
	using System.IO.Packaging;
	using System.Linq;
	using System.Text;
	using System.Threading;
	using System.Xml.Linq;
	
    /// <summary>
    /// Holds the rows and repeated blocks of one chart part, expands them when a collection is
    /// bound and writes the part back only if something changed.
    /// </summary>
    sealed class ChartExpander
    {
        private static readonly XName TableRowName;
        private static readonly XName TableHeaderName;
        private static readonly XName ValueName;
        private static readonly XName NormalRowName;
        private static readonly XName TagsName;
        private static readonly XName FieldName;
        private static readonly XName MergeRangeName;
        private static readonly XName HeaderFieldName;
        private static readonly XName CellName;
        private static readonly XName ParagraphName;
        private static readonly XName SectionPropertiesName;
        private static readonly XName ColumnsName;
        private static readonly XName TypeName;
        private static readonly XName PropertiesName;
        private static readonly XName EndPropertiesName;
        private static readonly XName TextName;
        public readonly XElement RootElement;
        public readonly PackagePart ChartPart;
        public readonly XDocument ChartDocument;
        /// <summary>
        /// Workbook side: it supplies the tags and their ranges, resolves sheet parts, and receives
        /// every value and every resize.
        /// </summary>
        internal readonly TemplateRenderer workbookStore;
        /// <summary>
        /// Maps a tag key to the row templates lying against that tag's range. One template can sit
        /// in several lists, so callers deduplicate before touching each row once.
        /// </summary>
        private readonly Dictionary<string, List<RowTemplate>> rowsByKey;
        /// <summary>
        /// Holds rows that match no tag range. ExpandRows still shifts them, but they never receive
        /// values and WriteParts does not reset them.
        /// </summary>
        private readonly List<RowTemplate> unkeyedRows;
        /// <summary>
        /// Holds every element of the repeated-block kind, in document order. ExpandRows appends
        /// each copy it makes, so a later expansion copies the grown set.
        /// </summary>
        private readonly List<XElement> repeatedBlocks;
        /// <summary>
        /// Scratch builder reused by ShiftRows to rebuild reference text; its length is cleared
        /// before each use.
        /// </summary>
        private readonly StringBuilder buffer;
        /// <summary>
        /// Set by SetKeyedValue and by a successful ExpandRows; while it is false, WriteParts
        /// returns without saving.
        /// </summary>
        private bool isDirty;
        /// <summary>
        /// Key and last path segment of the previous SetKeyedValue call, used to skip a repeated
        /// row update.
        /// </summary>
        private string lastKey;
        private string lastPath;

        static ChartExpander()
        {
            // Row kinds and their formula child take the chart names XmlNames reads (39 to 41); a
            // renamed row takes the optional kind's names. MergeRangeName is read by no caller.
            string c = StringTable.jbq(1842);
            TableRowName = XName.Get(StringTable.jbq(10866), c);
            TableHeaderName = TagsName = XName.Get(StringTable.jbq(10882), c);
            ValueName = XName.Get(StringTable.jbq(10250), c);
            FieldName = XName.Get(StringTable.jbq(64110), c);
            HeaderFieldName = NormalRowName = XName.Get(StringTable.jbq(64112), c);
            CellName = XName.Get(StringTable.jbq(64114), c);
            ParagraphName = XName.Get(StringTable.jbq(64116), c);
            TypeName = XName.Get(StringTable.jbq(64118), c);
            SectionPropertiesName = XName.Get(StringTable.jbq(64120), c);
            ColumnsName = XName.Get(StringTable.jbq(64122), c);
            PropertiesName = XName.Get(StringTable.jbq(64124), c);
            EndPropertiesName = XName.Get(StringTable.jbq(64126), c);
            TextName = XName.Get(StringTable.jbq(64128), c);
        }

        /// <summary>
        /// Rows are keyed by the ranges the workbook's tags cover; optional rows are those of the
        /// header kind, which Reset never renames.
        /// </summary>
        public ChartExpander(XElement root, PackagePart chartPart, XDocument chartDocument, TemplateRenderer workbookStore)
        {
            RootElement = root;
            ChartPart = chartPart;
            ChartDocument = chartDocument;
            this.workbookStore = workbookStore;
            rowsByKey = new Dictionary<string, List<RowTemplate>>();
            unkeyedRows = new List<RowTemplate>();
            // Snapshot of the block elements present at load; later copies are appended in
            // ExpandRows rather than found by a new query.
            repeatedBlocks = new List<XElement>(ChartDocument.Descendants(SectionPropertiesName));
            buffer = new StringBuilder();
            var ranges = new Dictionary<string, RangeReference>();
            // Tags with no range are left out, so rows can key only on tags that FindRange
            // resolves; a repeated tag keeps its last range.
            foreach (var tag in workbookStore.Tags)
            {
                var range = workbookStore.FindRange(tag);
                if (range != null)
                {
                    ranges[tag] = range;
                }
            }

            // Ordinary rows register first as not optional. Header-kind rows follow flagged
            // optional, so Reset skips them and their values never count as text.
            RegisterRows(ranges, TableRowName, FieldName, ValueName, false);
            RegisterRows(ranges, TableHeaderName, HeaderFieldName, ValueName, true);
        }

        /// <summary>
        /// Each row that has both a value and a template child becomes one RowTemplate. It is keyed
        /// under every range that lies before its cell range, with the row distance from that
        /// range as the first slot to fill.
        /// </summary>
        private void RegisterRows(Dictionary<string, RangeReference> ranges, XName rowName, XName templateName, XName valueName, bool optional)
        {
            foreach (var row in ChartDocument.Descendants(rowName))
            {
                // A row lacking either child is ignored entirely and is neither keyed nor kept as
                // unkeyed.
                var value = row.Element(valueName);
                var template = row.Element(templateName);
                if (value != null && template != null)
                {
                    // Building the template parses the value text, which needs a '!' between the
                    // sheet name and the reference.
                    var rowTemplate = new RowTemplate(value, template, workbookStore.ResolvePart, optional);
                    foreach (var range in ranges)
                    {
                        if (range.Value.IsBefore(rowTemplate.cellRange))
                        {
                            List<RowTemplate> rows;
                            if (!rowsByKey.TryGetValue(range.Key, out rows))
                            {
                                rowsByKey[range.Key] = rows = new List<RowTemplate>();
                            }

                            rows.Add(rowTemplate);
                            // The offset is the first child index ApplyValue fills for this key: a
                            // tag range starting at row 7 against a cell range starting at row 5
                            // gives offset 2.
                            rowTemplate.offsets[range.Key] = range.Value.GetFirstRow() - rowTemplate.cellRange.GetFirstRow();
                        }
                    }

                    // A row that no range precedes is kept for shifting only, unless its parent's
                    // local name equals the literal below.
                    if (rowTemplate.offsets.Count == 0 &&
                        row.Parent.Name.LocalName !=
                        @"\u0075\u006E\u0067\u0072\u006F\u0075\u0070\u0065\u0064\u002E\u0069\u006E\u006E\u0065\u0072\u005F\u0072\u006F\u0077") {
                        unkeyedRows.Add(rowTemplate);
                    }
                }
            }
        }

        public void SetKeyedValue(string key, string[] path, object value)
        {
            // The workbook always gets the value and the part is marked changed, even when the row
            // update below is skipped.
            isDirty = true;
            workbookStore.Replace(key, value);
            var last = path.Length > 0 ? path[path.Length - 1] : null;
            // Consecutive calls with the same key and the same non-null last path segment update
            // rows once: (k, [a, b]) then (k, [c, b]) fills one slot. An empty path never matches.
            var sameAsBefore = lastKey == key && last != null && last == lastPath;
            // State is stored before the early return, so the next call compares against this one.
            lastKey = key;
            lastPath = last;
            if (sameAsBefore)
            {
                return;
            }

            List<RowTemplate> rows;
            if (!rowsByKey.TryGetValue(key, out rows))
            {
                return;
            }

            // Each ApplyValue advances that row's offset for this key, so successive values land
            // in successive slots.
            foreach (var row in rows)
            {
                row.ApplyValue(key, value);
            }
        }

        public bool ExpandRows(IEnumerable<string> tags, int count, List<DocumentPartWriter> added, string name)
        {
            // Fails without marking the part changed when the tags have no combined range or the
            // workbook refuses the resize.
            var range = workbookStore.MergeRanges(tags);
            if (range == null || !workbookStore.Resize(tags, count))
            {
                return false;
            }

            isDirty = true;
            // With zero or one item nothing is cloned, and the workbook resize alone stands.
            if (count < 2)
            {
                return true;
            }

            var followers = new List<DocumentPartWriter>(1);
            foreach (var tag in tags)
            {
                var entries = workbookStore.GetEntry(tag);
                if (entries != null && entries.Available() > 0)
                {
                    // The followers list is reused across tags, so it is cleared for each tag.
                    followers.Clear();
                    var first = entries.Current();
                    // The first entry and every directly following entry with the same last
                    // segment form one group: last segments A, A, B give a group size of 2.
                    var groupSize = 1;
                    var lastSegment = first.Segments.Length > 0 ? first.Segments[first.Segments.Length - 1] : null;
                    var next = entries.Peek(1);
                    while (next != null && next.Segments.Length > 0 && next.Segments[next.Segments.Length - 1] == lastSegment)
                    {
                        followers.Add(next);
                        ++groupSize;
                        next = entries.Peek(groupSize);
                    }

                    // The first group gets the plain name segment and is not added to the caller's
                    // list.
                    first.AppendSegment(name, entries);
                    foreach (var follower in followers)
                    {
                        follower.AppendSegment(name, entries);
                    }

                    // Copies are capped by what the entries hold. Group size 2 and count 3 with 10
                    // available give limit 6, so groups start at 2 and 4 and get segments ending
                    // in 2 and 4.
                    var limit = groupSize * count > entries.Available() ? entries.Available() : groupSize * count;
                    var prefix = @"\span\spanindex="
                        + name + @"$";
                    for (var at = groupSize; at < limit; at += groupSize)
                    {
                        var item = entries.Peek(at);
                        var segment = prefix + at;
                        item.AppendSegment(segment, entries);
                        // Only entries beyond the first group are reported to the caller through
                        // added.
                        added.Add(item);
                        for (var offset = 1; offset < groupSize; ++offset)
                        {
                            var other = entries.Peek(at + offset);
                            other.AppendSegment(segment, entries);
                            added.Add(other);
                        }
                    }
                }
            }

            // Distinct keeps a row listed under several keys from being shifted more than once.
            var keyedRows = rowsByKey.SelectMany(pair => pair.Value).Distinct().ToList();
            // Keyed and unkeyed rows each move or grow by their own child count times (count − 1).
            ShiftRows(count, range, keyedRows, buffer);
            ShiftRows(count, range, unkeyedRows, buffer);
            if (repeatedBlocks.Count > 0)
            {
                var renumberPlaceholders = false;
                // Placeholder handling applies only when there is exactly one block; with more
                // blocks, copies are made without renumbering.
                if (repeatedBlocks.Count == 1)
                {
                    var endProperties = repeatedBlocks[0].Element(EndPropertiesName);
                    if (endProperties != null)
                    {
                        var placeholderCount = 0;
                        var hasContent = false;
                        XElement placeholder = null;
                        foreach (var text in endProperties.Descendants(TextName))
                        {
                            var idAttribute = text.Attribute("\u0069\u0064");
                            if (idAttribute != null && idAttribute.Value == "\u0044\u0065\u0066\u0061\u0075\u006C\u0074\u0050\u006C\u0061\u0063\u0065\u0068\u006F\u006C\u0064\u0065\u0072")
                            {
                                placeholder = text;
                                placeholderCount++;
                                if (text.HasElements)
                                {
                                    hasContent = true;
                                }
                            }
                        }

                        // A single empty placeholder is removed before copying, so no copy carries
                        // it. No placeholder, several placeholders, or one with child elements
                        // switch renumbering on instead.
                        if (placeholderCount == 1 && placeholder != null && !hasContent)
                        {
                            placeholder.Remove();
                        }
                        else
                        {
                            renumberPlaceholders = true;
                        }
                    }
                }

                // Snapshot taken before cloning, so only blocks that existed before this call are
                // copied.
                var originals = repeatedBlocks.ToArray();
                var current = repeatedBlocks.Last();
                var columns = current.Element(ColumnsName);
                var columnsId = columns != null ? columns.Attribute("\u0069\u0064") : null;
                // If the last block's columns element has no id, no copies are made at all.
                if (columnsId != null)
                {
                    // Property elements across all snapshot blocks; their ids are rewritten before
                    // each copy.
                    var properties = originals.Descendants(PropertiesName).ToList();
                    // Number of new block elements is one original set per extra item: 2 blocks
                    // and count 4 give 6.
                    var total = repeatedBlocks.Count * (count - 1);
                    for (var copy = 1; copy < count; ++copy)
                    {
                        foreach (var property in properties)
                        {
                            var attribute = property.Attribute("\u0069\u0064");
                            if (attribute != null)
                            {
                                // A fresh GUID-based id goes on the originals before each
                                // insertion. Because the originals already have a parent,
                                // AddAfterSelf inserts copies, so each copy keeps the ids set just
                                // before it.
                                attribute.SetValue($@"\u007B{Guid.NewGuid().ToString().ToUpperInvariant()}\u007D");
                            }
                        }

                        // Each batch goes right after the unchanged last original, so later
                        // batches sit before earlier ones; the walk below covers them all in
                        // sibling order.
                        current.AddAfterSelf(originals);
                    }

                    for (var index = 0; index < total; index++)
                    {
                        // Walks the next total siblings, which are the inserted copies.
                        current = (XElement)current.NextNode;
                        columns = current.Element(ColumnsName);
                        // The id is the running block count: with one original block and count 3,
                        // the two copies get 1 and 2.
                        columns.SetAttributeValue("\u0069\u0064", repeatedBlocks.Count);
                        if (renumberPlaceholders)
                        {
                            var blockEnd = current.Element(EndPropertiesName);
                            foreach (var text in blockEnd.Descendants(TextName))
                            {
                                var textId = text.Attribute("\u0069\u0064");
                                if (textId != null && textId.Value == "\u0044\u0065\u0066\u0061\u0075\u006C\u0074\u0050\u006C\u0061\u0063\u0065\u0068\u006F\u006C\u0064\u0065\u0072")
                                {
                                    // Placeholder ids get a suffix that cycles 2 through 6 and
                                    // then 1: index 0 gives 2, index 4 gives 6, index 5 gives 1.
                                    textId.Value = @"\u004D\u0079\u0043\u006F\u006E\u0074\u0065\u006E\u0074\u0050\u006C\u0061\u0063\u0065\u0068\u006F\u006C\u0064\u0065\u0072" + ((index + 1) % 6 + 1);
                                }
                            }
                        }

                        // Recording the copy makes the count above grow and lets a later
                        // ExpandRows copy the enlarged set.
                        repeatedBlocks.Add(current);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Rows wholly after the range move down by childCount × (count − 1), and rows overlapping
        /// it grow by the same amount. Only grown rows then get their count attribute and span
        /// children updated.
        /// </summary>
        private static void ShiftRows(int count, RangeReference range, List<RowTemplate> rows, StringBuilder text)
        {
            foreach (var row in rows)
            {
                // A child count of 2 with count 4 gives a shift of 6.
                var shift = row.childCount * (count - 1);
                // Rows after the range are moved by the shift, and then their count and child
                // elements are also grown below.
                if (row.cellRange.IsAfter(range))
                {
                    row.cellRange.ResizeBy(shift, 0);
                    text.Length = 0;
                    text.Append(row.SheetName);
                    row.cellRange.AppendFullName(text);
                    // The value text is rebuilt as the sheet-name prefix followed by the updated
                    // reference.
                    row.ValueElement.Value = text.ToString();
                }
                else if (row.cellRange.OverlapsRows(range))
                {
                    // Rows overlapping the range keep their start and grow downward; they skip the
                    // count and child updates.
                    row.cellRange.ExtendDown(shift);
                    text.Length = 0;
                    text.Append(row.SheetName);
                    row.cellRange.AppendFullName(text);
                    row.ValueElement.Value = text.ToString();
                    continue;
                }
                else
                {
                    continue;
                }

                // Only rows moved past the range reach this point. A missing or non-integer id on
                // the count element is left alone.
                if (row.CountElement != null)
                {
                    var countId = row.CountElement.Attribute("\u0069\u0064");
                    int current;
                    if (countId != null && int.TryParse(countId.Value, out current))
                    {
                        countId.SetValue(current + shift);
                    }
                }

                if (row.childElements.Count != 0)
                {
                    var last = row.childElements.Last();
                    // Children are cloned only when the last one carries this attribute; otherwise
                    // the slot list keeps its size.
                    if (last.Attribute("\u0067\u0072\u0069\u0064\u0053\u0070\u0061\u006E") != null)
                    {
                        // Only the first childCount elements, the original slots, are cloned, even
                        // if earlier expansions added more.
                        var originals = row.childElements.Take(row.childCount).ToArray();
                        for (var copy = 1; copy < count; copy++)
                        {
                            last.AddAfterSelf(originals);
                        }

                        // Each new sibling gets the attribute set to the list size before it is
                        // added. Child count 2 and count 3 give a shift of 4 and values 2, 3, 4,
                        // 5, and these become the slots that ApplyValue fills after the first
                        // ones.
                        for (var index = 0; index < shift; index++)
                        {
                            last = (XElement)last.NextNode;
                            last.SetAttributeValue("\u0067\u0072\u0069\u0064\u0053\u0070\u0061\u006E", row.childElements.Count);
                            row.childElements.Add(last);
                        }
                    }
                }
            }
        }

        public void WriteParts(CancellationToken cancellation)
        {
            if (!isDirty)
            {
                return;
            }

            // Only keyed rows are reset, and a row listed under several keys is reset once per
            // list.
            foreach (var pair in rowsByKey)
            {
                foreach (var row in pair.Value)
                {
                    row.Reset();
                }
            }

            // Reset runs first, so renamed elements are part of the saved XML.
            PackageHelper.SaveDocument(ChartPart, ChartDocument, cancellation);
        }

        /// <summary>
        /// One chart row: its reference value element, the template holding one slot element per
        /// child, and the per-key position of the next slot to fill.
        /// </summary>
        private class RowTemplate
        {
            public readonly string SheetName;
            public readonly XElement ValueElement;
            public readonly XElement TemplateElement;
            public readonly RangeReference cellRange;
            public readonly bool isOptional;
            public readonly XElement CountElement;
            public readonly List<XElement> childElements;
            /// <summary>
            /// Slot count at load, used as the stride between copies; it stays fixed as
            /// childElements grows.
            /// </summary>
            public readonly int childCount;
            /// <summary>
            /// For each tag key, the index in childElements of the next slot ApplyValue writes.
            /// </summary>
            public readonly Dictionary<string, int> offsets;
            /// <summary>
            /// Becomes true once a non-optional row receives a non-null, non-numeric value, and
            /// then stays true; hasValue marks that any slot was written.
            /// </summary>
            private bool hasText;
            private bool hasValue;

            public RowTemplate(XElement value, XElement template, Func<string, PackagePart> resolvePart, bool optional)
            {
                childElements = new List<XElement>();
                offsets = new Dictionary<string, int>();
                // Text before the first '!' is the sheet name; with no '!', Substring throws
                // ArgumentOutOfRangeException.
                SheetName = value.Value.Substring(0, value.Value.IndexOf('!'));
                var part = resolvePart(SheetName);
                ValueElement = value;
                TemplateElement = template;
                // The reference is parsed against the part resolved for that sheet.
                cellRange = RangeReference.ParseArea(part, value.Value);
                isOptional = optional;
                CountElement = TemplateElement.Element(CellName);
                childElements.AddRange(TemplateElement.Elements(ParagraphName));
                childCount = childElements.Count;
            }

            internal void ApplyValue(string key, object value)
            {
                int offset;
                if (!offsets.TryGetValue(key, out offset))
                {
                    return;
                }

                // A value past the last slot is dropped without error, for example before
                // ShiftRows has cloned slots.
                if (offset >= childElements.Count)
                {
                    return;
                }

                hasValue = true;
                // A null value writes an empty string into the slot's typed child.
                childElements[offset].Element(TypeName).SetValue(value ?? string.Empty);
                // Advances by one slot set: offset 1 with a child count of 3 moves to 4, then 7.
                offsets[key] = offset + childCount;
                hasText = hasText || !isOptional && value != null && !IsNumeric(value);
            }

            private static bool IsNumeric(object value)
            {
                // Only these seven boxed types count as numbers; anything else, such as a string
                // of digits or an unsigned integer, counts as text.
                return value is int
                    || value is long
                    || value is double
                    || value is float
                    || value is decimal
                    || value is byte
                    || value is short;
            }

            public void Reset()
            {
                // Optional rows, rows never written and rows holding any text keep their names;
                // only rows that got numeric or null values alone can be renamed.
                if (isOptional || !hasValue || hasText)
                {
                    return;
                }

                var parent = TemplateElement.Parent;
                // The rename depends on the grandparent's local name matching one of two names
                // read from the string table.
                var kind = parent.Parent.Name.LocalName;
                if (kind == StringTable.jbq(43566) || kind == StringTable.jbq(43578))
                {
                    TemplateElement.Name = NormalRowName;
                    parent.Name = TagsName;
                }
            }
        }
    }
}
