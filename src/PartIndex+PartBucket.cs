/*
 * Keeps the entries of one package part in a list that is sorted lazily by first row, then first
 * column, and finds where a given row begins in that list. Each IndexEntry ties one XML element to
 * the region parsed from its attribute, and writes the region back through a StringBuilder it
 * shares with the owning index. Callers that add or remove entries call MarkDirty, and the next
 * FindInsertIndex then re-sorts and resets its bounds and cache.
 */
using System;
using Templating;

namespace Templating
{
    internal sealed partial class PartIndex
    {
        private class PartBucket
        {
            public readonly System.Collections.Generic.List<IndexEntry> Entries = new System.Collections.Generic.List<IndexEntry>();
            /// <summary>
            /// minColumn and maxColumn hold the lowest and highest first row after the last sort.
            /// While the list is empty they span 0 to int.MaxValue.
            /// </summary>
            private int minColumn;
            private int maxColumn = int.MaxValue;
            private bool dirty = true;
            /// <summary>
            /// cachedColumn and cachedIndex remember the last row that matched an entry exactly,
            /// and that entry's index; int.MaxValue means nothing is cached.
            /// </summary>
            private int cachedColumn = int.MaxValue;
            private int cachedIndex;

            public void MarkDirty()
            {
                dirty = true;
            }

            /// <summary>
            /// Returns the index of the first entry whose first row is at least column, or
            /// Entries.Count when column lies outside the bounds. With sorted first rows 2, 2, 5,
            /// 7: column 5 skips indices 0 and 1, stops at 2 and caches it; column 4 also returns 2
            /// but caches nothing; column 9 exceeds 7 and returns 4.
            /// </summary>
            internal int FindInsertIndex(int column)
            {
                if (dirty)
                {
                    Entries.Sort(IndexEntry.PositionComparison);
                    if (Entries.Count > 0)
                    {
                        minColumn = Entries[0].Region.GetFirstRow();
                        // After the sort the last entry has the highest first row, so these two
                        // values bound every row that can match.
                        maxColumn = Entries[Entries.Count - 1].Region.GetFirstRow();
                        cachedColumn = int.MaxValue;
                    }
                    dirty = false;
                }
                if (column < minColumn || column > maxColumn)
                {
                    return Entries.Count;
                }
                if (cachedColumn == column)
                {
                    return cachedIndex;
                }
                // Because the list is sorted, a row above the cached one can resume the scan at
                // the cached index instead of at 0.
                int index = cachedColumn < column ? cachedIndex : 0;
                for (; index < Entries.Count; index++)
                {
                    int first = Entries[index].Region.GetFirstRow();
                    if (first < column)
                    {
                        continue;
                    }
                    if (first == column)
                    {
                        cachedIndex = index;
                        cachedColumn = column;
                    }
                    break;
                }
                return index;
            }
        }

        internal class IndexEntry
        {
            public static readonly System.Comparison<IndexEntry> PositionComparison;
            public readonly System.Xml.Linq.XElement Element;
            public readonly System.Xml.Linq.XDocument Document;
            public readonly RangeReference Region;
            /// <summary>
            /// The builder is shared with the owning index, so Refresh clears it before use and
            /// copies its text out at once.
            /// </summary>
            private readonly System.Text.StringBuilder buffer;

            private FieldTemplate anchor;
            private IndexEntry(System.Xml.Linq.XElement element, RangeReference region, System.Text.StringBuilder buffer)
            {
                Element = element;
                Document = element.Document;
                Region = region;
                this.buffer = buffer;
            }

            /// <summary>
            /// The anchor is set by SyncAnchor and read by CollectAdjacentEntries.
            /// </summary>
            [System.Runtime.CompilerServices.SpecialName]
            public FieldTemplate GetAnchor() => anchor;
            [System.Runtime.CompilerServices.SpecialName]
            public void SetAnchor(FieldTemplate value) => anchor = value;

            public static IndexEntry Create(System.Xml.Linq.XElement element, System.IO.Packaging.PackagePart part, System.Text.StringBuilder buffer)
            {
                return new IndexEntry(element, RangeReference.Parse(part, element.Attribute(StringTable.jbq(4474)).Value), buffer);
            }

            public void Refresh()
            {
                var text = buffer;
                text.Length = 0;
                Region.AppendTo(text);
                Element.Attribute(StringTable.jbq(4474)).Value = text.ToString();
            }

            static IndexEntry()
            {
                PositionComparison = ComparePositions;
            }

            /// <summary>
            /// Orders entries by first row, and by first column when the rows tie. For example, two
            /// regions on row 3 with first columns 2 and 5 give -3, so the left one sorts first.
            /// </summary>
            private static int ComparePositions(IndexEntry left, IndexEntry right)
            {
                if (left.Region.GetFirstRow() == right.Region.GetFirstRow())
                {
                    return left.Region.GetFirstColumn() - right.Region.GetFirstColumn();
                }
                return left.Region.GetFirstRow() - right.Region.GetFirstRow();
            }
        }
    }
}
