/*
 * Indexes, per package part, the child elements of a container element in each part's XML; each
 * child carries a region reference that IndexEntry parses. Callers load the documents first, then
 * add, copy, move, stretch or remove entries as rows shift, and each change is written back to its
 * element through Refresh. entryCount totals the entries across all buckets and lets most methods
 * return early when it is zero. The methods that add or remove elements record the container in
 * changedContainers, and WriteCounts must run afterwards to rewrite each container's count
 * attribute or drop the container when it is empty.
 */
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using Templating;

namespace Templating
{
    internal sealed partial class PartIndex
    {
        /// <summary>
        /// Containers whose child count has changed since the last WriteCounts.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<XElement> changedContainers = new System.Collections.Generic.HashSet<XElement>();
        private readonly System.Text.StringBuilder buffer = new System.Text.StringBuilder();
        private readonly System.Collections.Generic.Dictionary<PackagePart, PartBucket> buckets = new System.Collections.Generic.Dictionary<PackagePart, PartBucket>();
        private int entryCount;
        /// <summary>
        /// Shared result for lookups that find nothing. Callers must not add to it, because every
        /// such call returns this same list.
        /// </summary>
        private static readonly System.Collections.Generic.List<IndexEntry> Empty = new System.Collections.Generic.List<IndexEntry>(0);

        public bool HasEntries(PackagePart part)
        {
            PartBucket bucket = null;
            if (entryCount == 0 || !(buckets.TryGetValue(part, out bucket)))
            {
                return false;
            }
            return bucket.Entries.Count > 0;
        }

        /// <summary>
        /// Only the first matching descendant of each root becomes a bucket, and a document without
        /// one gets no bucket at all. A part seen again gets a fresh bucket in place of the earlier
        /// one.
        /// </summary>
        public void LoadDocuments(System.Collections.Generic.IEnumerable<PartDocument> documents)
        {
            foreach (var document in documents)
            {
                var container = document.Document.Root.Descendants(XmlNames.XmlName53).FirstOrDefault();
                if (container != null)
                {
                    var bucket = new PartBucket();
                    buckets[document.Part] = bucket;
                    foreach (var element in container.Elements())
                    {
                        bucket.Entries.Add(IndexEntry.Create(element, document.Part, buffer));
                    }
                    entryCount += bucket.Entries.Count;
                }
            }
        }

        /// <summary>
        /// Widens the span firstColumn..lastColumn until every region that starts below row and
        /// overlaps the span lies inside it. One pass is not enough, because a region skipped early
        /// can overlap once a later one widens the span. With span 3..5 and regions listed as
        /// 9..10, 5..8, 8..9, the first pass gives 3..9 and the second gives 3..10; a third pass
        /// finds no change and ends the loop. When the part has no bucket, the span is left as
        /// given.
        /// </summary>
        public void GetExtentRange(PackagePart part, int row, ref int firstColumn, ref int lastColumn)
        {
            PartBucket bucket = null;
            if (!buckets.TryGetValue(part, out bucket))
            {
                return;
            }

            bool changed;
            do
            {
                changed = false;
                foreach (var entry in bucket.Entries)
                {
                    var region = entry.Region;
                    // Only regions that start below the given row and overlap the current
                    // column span take part; touching or partial overlap is enough to merge them.
                    if (region.GetFirstRow() <= row || region.GetFirstColumn() > lastColumn || region.GetLastColumn() < firstColumn)
                    {
                        continue;
                    }

                    int previousFirst = firstColumn, previousLast = lastColumn;

                    firstColumn = System.Math.Min(firstColumn, region.GetFirstColumn());
                    lastColumn = System.Math.Max(lastColumn, region.GetLastColumn());

                    if (previousFirst != firstColumn || previousLast != lastColumn)
                    {
                        changed = true;
                    }
                }
            }
            while (changed);
        }

        /// <summary>
        /// Stretches regions in the part of range down by rows, rewriting each one's attribute.
        /// With range starting at row 3 and fromRow 5, the window starts at 5, so a region starting
        /// at row 4 stays as it is even if it shares columns with range.
        /// </summary>
        internal void UpdateMatching(RangeReference range, int fromRow, int toRow, int rows)
        {
            PartBucket bucket = null;

            if (entryCount == 0 || !(buckets.TryGetValue(range.SheetPart, out bucket)))
            {
                return;
            }
            // Regions starting above fromRow are left alone even when the range itself starts
            // further up.
            var firstRow = System.Math.Max(range.GetFirstRow(), fromRow);

            foreach (var entry in bucket.Entries)
            {
                var region = entry.Region;
                // A region is stretched only when it lies wholly inside the row window and
                // shares at least one column with the range.
                if (region.GetFirstRow() >= firstRow && region.GetLastRow() <= toRow && region.GetLastColumn() >= range.GetFirstColumn() && region.GetFirstColumn() <= range.GetLastColumn())
                {
                    region.ExtendDown(rows);
                    entry.Refresh();
                }
            }
        }

        /// <summary>
        /// Moves by offset every region in the part of range for which CoversColumns(range) holds,
        /// and rewrites its attribute.
        /// </summary>
        internal void AdjustEntries(RangeReference range, int offset)
        {
            PartBucket bucket;
            if (entryCount == 0 || !(buckets.TryGetValue(range.SheetPart, out bucket)))
            {
                return;
            }

            foreach (var entry in bucket.Entries)
            {
                if (entry.Region.CoversColumns(range))
                {
                    entry.Region.MoveBy(offset);
                    entry.Refresh();
                }
            }
        }

        /// <summary>
        /// Deletes, from both the list and the XML, every entry whose region IsBefore range.
        /// </summary>
        internal void PruneStaleEntries(RangeReference range)
        {
            PartBucket bucket;
            IndexEntry entry;
            int index;
            XElement parent;

            if (entryCount == 0)
            {
                return;
            }
            if (!(buckets.TryGetValue(range.SheetPart, out bucket)) || bucket.Entries.Count == 0)
            {
                return;
            }

            index = 0;
            while (index < bucket.Entries.Count)
            {
                entry = bucket.Entries[index];
                // The index advances only for kept entries, because RemoveAt shifts the next entry
                // into the current slot.
                if (!entry.Region.IsBefore(range))
                {
                    index++;
                    continue;
                }
                // The parent is read before Remove detaches the element, so WriteCounts can still
                // recount that container.
                parent = entry.Element.Parent;
                bucket.Entries.RemoveAt(index);
                entry.Element.Remove();
                changedContainers.Add(parent);
                entryCount--;
            }

            // Marking the bucket dirty, even when nothing was removed, makes the next
            // FindInsertIndex re-sort and reset its bounds and cache.
            bucket.MarkDirty();
        }

        /// <summary>
        /// For each source entry, appends a deep copy of its element to the same container and
        /// indexes the copy with its region moved by offset and extended down by rows. Every copy
        /// goes into the bucket of the first entry's part. Create parses the copy's own attribute,
        /// and Refresh writes the shifted region back into that copy only, so the source element
        /// keeps its text.
        /// </summary>
        internal void DuplicateEntries(System.Collections.Generic.List<IndexEntry> entries, int offset, int rows)
        {
            if (entries.Count == 0)
            {
                return;
            }

            PartBucket bucket;
            if (!(buckets.TryGetValue(entries[0].Region.SheetPart, out bucket)))
            {
                return;
            }

            var list = bucket.Entries;
            foreach (var source in entries)
            {
                var copy = new XElement(source.Element);
                source.Element.Parent.Add(copy);
                var entry = IndexEntry.Create(copy, source.Region.SheetPart, buffer);
                entry.Region.MoveBy(offset);
                entry.Region.ExtendDown(rows);
                list.Add(entry);
                entry.Refresh();
                changedContainers.Add(source.Element.Parent);
            }
            bucket.MarkDirty();
            entryCount += entries.Count;
        }

        /// <summary>
        /// Returns the first entry, in current list order, of the given document whose region range
        /// IsBefore, or null if there is none. The comparison runs the other way round from
        /// FindMatchingEntries.
        /// </summary>
        internal IndexEntry FindEntry(RangeReference range, XDocument document)
        {
            PartBucket bucket;

            if (entryCount == 0)
            {
                return null;
            }

            if (!(buckets.TryGetValue(range.SheetPart, out bucket)) || bucket.Entries.Count == 0)
            {
                return null;
            }

            return bucket.Entries.Find(it => it.Document == document && range.IsBefore(it.Region));
        }

        /// <summary>
        /// Gives the template as anchor to the first entry of its owner document whose region
        /// starts exactly at the owner's row and column. Nothing happens when OwnerKind yields no
        /// position or no entry matches.
        /// </summary>
        internal void SyncAnchor(FieldTemplate template)
        {
            PartBucket bucket;

            if (entryCount == 0)
            {
                return;
            }
            if (!(buckets.TryGetValue(template.part, out bucket)) || bucket.Entries.Count == 0)
            {
                return;
            }
            var position = template.OwnerKind();
            if (!(position.HasValue))
            {
                return;
            }
            var document = template.OwnerDocument();
            var row = position.Value.Row;
            var column = position.Value.Column;

            var list = bucket.Entries;
            // Entries are sorted by first row, then first column, so the scan can start at the
            // first entry of this row and stop at the first higher row.
            for (var index = bucket.FindInsertIndex(row); index < list.Count; index++)
            {
                var entry = list[index];
                var region = entry.Region;
                var firstRow = region.GetFirstRow();
                if (firstRow > row)
                {
                    break;
                }
                if (firstRow != row)
                {
                    continue;
                }
                if (entry.Document != document)
                {
                    continue;
                }
                if (region.GetFirstColumn() != column)
                {
                    continue;
                }
                entry.SetAnchor(template);
                return;
            }
        }

        /// <summary>
        /// Entries of the document whose region IsBefore range; FindContainedEntries below uses
        /// IsAfter instead.
        /// </summary>
        internal System.Collections.Generic.List<IndexEntry> FindMatchingEntries(RangeReference range, XDocument document)
        {
            PartBucket bucket;
            if (entryCount == 0)
            {
                return Empty;
            }
            if (!buckets.TryGetValue(range.SheetPart, out bucket) || bucket.Entries.Count == 0)
            {
                return Empty;
            }
            return bucket.Entries.FindAll(it => it.Document == document && it.Region.IsBefore(range));
        }

        internal System.Collections.Generic.List<IndexEntry> FindContainedEntries(RangeReference range, XDocument document)
        {
            PartBucket bucket;
            if (entryCount == 0)
            {
                return Empty;
            }
            if (!buckets.TryGetValue(range.SheetPart, out bucket) || bucket.Entries.Count == 0)
            {
                return Empty;
            }
            return bucket.Entries.FindAll(it => it.Document == document && it.Region.IsAfter(range));
        }

        /// <summary>
        /// Finds or creates the container, placing a new one right after the SheetData element with
        /// its count attribute, the one WriteCounts rewrites, starting at 1. It throws
        /// ArgumentException when the root has neither element. The range is written into the
        /// shared buffer to form the new element's attribute, which Create then parses back into
        /// the entry's region.
        /// </summary>
        internal IndexEntry AddEntry(RangeReference range, XDocument document)
        {
            var container = document.Root.Element(XmlNames.XmlName53);
            if (container == null)
            {
                container = new XElement(XmlNames.XmlName53, new XAttribute(StringTable.jbq(4460), 1));
                var previous = document.Root.Element(XmlNames.SheetData);
                if (previous == null)
                {
                    throw new System.ArgumentException(StringTable.jbq(16876));
                }
                previous.AddAfterSelf(container);
            }
            changedContainers.Add(container);

            buffer.Length = 0;
            range.AppendTo(buffer);

            var element = new XElement(XmlNames.XmlName54, new XAttribute(StringTable.jbq(4474), buffer.ToString()));
            container.Add(element);

            var entry = IndexEntry.Create(element, range.SheetPart, buffer);
            PartBucket bucket;
            if (!buckets.TryGetValue(range.SheetPart, out bucket))
            {
                // A part with no bucket yet, for example one where LoadDocuments found no
                // container, gets a bucket here.
                buckets[range.SheetPart] = bucket = new PartBucket();
            }
            bucket.Entries.Add(entry);
            // The new entry was appended out of order, so the bucket must re-sort before
            // FindInsertIndex is used again.
            bucket.MarkDirty();
            entryCount++;

            return entry;
        }

        /// <summary>
        /// Returns the entries of range's part that are to be processed along with range, and
        /// stretches some others in place. Entries whose region IsAfter range are returned at once;
        /// the rest must pass the filters below.
        /// </summary>
        internal System.Collections.Generic.List<IndexEntry> CollectAdjacentEntries(System.Collections.Generic.List<DocumentPartWriter> writers, RangeReference outer, RangeReference range, int row, System.Collections.Generic.HashSet<FieldTemplate> handled)
        {
            if (entryCount == 0)
            {
                return Empty;
            }
            PartBucket bucket;
            if (!buckets.TryGetValue(range.SheetPart, out bucket) || bucket.Entries.Count == 0)
            {
                return Empty;
            }
            var nextRow = row + 1;

            var result = new System.Collections.Generic.List<IndexEntry>(bucket.Entries.Count);
            // Writer table positions are computed once, before the loop, and are checked against
            // every region.
            var positions = writers.Select(n => n.TableNode.GetRange()).ToList();

            foreach (var entry in bucket.Entries)
            {
                var region = entry.Region;
                if (region.IsAfter(range))
                {
                    result.Add(entry);
                    continue;
                }
                // Regions that lie above the outer range, fall outside it, come before the
                // range, or contain any writer's table position are ignored.
                if (region.GetLastRow() < outer.GetFirstRow() || !(region.IsAfter(outer)) || region.IsBefore(range) || !positions.TrueForAll(t => !region.ContainsPosition(t)))
                {
                    continue;
                }
                // Regions at least as tall as the range that straddle its first or last row are
                // stretched down to the row after the current one instead of being returned.
                if (region.RowCount() >= range.RowCount() && ((region.GetLastRow() >= range.GetFirstRow() && region.GetFirstRow() <= range.GetFirstRow()) || (region.GetFirstRow() <= range.GetLastRow() && region.GetLastRow() >= range.GetLastRow())))
                {
                    // For range rows 5..7, a region at rows 4..8 meets the first straddle test,
                    // since 8 >= 5 and 4 <= 5, and is extended to end at row + 1.
                    entry.Region.ExtendToLastRow(nextRow);
                    entry.Refresh();
                    // A stretched entry whose anchor is set and not yet in handled passes range
                    // and row on to that anchor; any other stretched entry is only extended.
                    if (entry.GetAnchor() == null || handled.Contains(entry.GetAnchor()))
                    {
                        continue;
                    }
                    entry.GetAnchor().ApplyToTargets(range, row);
                    continue;
                }
                // Shorter regions lying fully inside the outer row span are returned for the
                // caller to process.
                if (region.GetFirstRow() >= outer.GetFirstRow() && region.GetLastRow() <= outer.GetLastRow() && region.RowCount() < outer.RowCount())
                {
                    result.Add(entry);
                }
            }
            return result;
        }

        /// <summary>
        /// Appends each region in the part's bucket to regions, in list order. regions is left
        /// untouched when the part has no entries.
        /// </summary>
        internal void CollectRegions(PackagePart part, System.Collections.Generic.List<RangeReference> regions)
        {
            if (entryCount == 0)
            {
                return;
            }
            PartBucket bucket;
            if (!(buckets.TryGetValue(part, out bucket)))
            {
                return;
            }
            foreach (var entry in bucket.Entries)
            {
                regions.Add(entry.Region);
            }
        }

        /// <summary>
        /// Run after changes. Each recorded container has its count attribute set to its current
        /// number of children, or is removed from its document when it has none. Clearing the set
        /// afterwards stops the next call from recounting these containers.
        /// </summary>
        internal void WriteCounts()
        {

            foreach (var container in changedContainers)
            {
                var count = container.Elements().Count();
                if (count <= 0)
                {
                    container.Remove();
                    continue;
                }
                container.SetAttributeValue(StringTable.jbq(4460), count.ToString());
            }
            changedContainers.Clear();
        }
    }
}
