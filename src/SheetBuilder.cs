/*
 * Builds the output sheets from template sheets. Populate creates one PartBuilder per sheet part,
 * with its sorted link sets, drawing rewriters and an optional synchronizer, and then one
 * ChartFormulaRewriter per rewritten part. BuildChunks repeats a row range count times: it copies
 * the row nodes downward, inserts rows, and shifts fields, fragments, images and links, returning
 * one SheetChunk per added copy. SplitIntoSheets does the same across columns through
 * InsertColumns. WriteTable and its three wrappers fill table cells from a DataTable, a 2-D array
 * or a jagged array. InsertRows, InsertColumns and BuildChunks share the scratch lists and the
 * buffer, clearing them at each use, and CommitAll saves everything at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Templating {
    /// <summary>
    /// The per-call scratch collections are fields rather than locals, so repeated row and column
    /// insertions reuse their storage.
    /// </summary>
    sealed class SheetBuilder {
        readonly PackageIndexer indexer;
        /// <summary>
        /// Keyed by the template sheet part and filled only by Populate. GetSheet throws for any
        /// part that was not populated, while GetPartNames returns an empty list for it.
        /// </summary>
        readonly Dictionary<PackagePart, PartBuilder> sheets;
        /// <summary>
        /// Every entry is told about row growth, sheet renames and the final save, in the order it
        /// was added.
        /// </summary>
        readonly List<ChartFormulaRewriter> rewriters;
        readonly PartIndex partIndex;
        internal readonly PartRelationshipProcessor Renderer;
        readonly CancellationToken cancellationToken;
        /// <summary>
        /// Holds every sheet part passed to Populate, and each ChartFormulaRewriter is created
        /// against this full list.
        /// </summary>
        readonly List<PackagePart> templateSheetParts;
        readonly Dictionary<string, XmlFragment[]> fragmentsByName;
        /// <summary>
        /// A shared zero-length result, returned instead of allocating a new empty array each time.
        /// </summary>
        static readonly XmlFragment[] EmptyFragments = new XmlFragment[0];
        readonly List<XmlFragment> pendingFragments;
        /// <summary>
        /// A shared text buffer for range strings and the Create factories. Each use here resets
        /// its length before writing.
        /// </summary>
        readonly StringBuilder buffer;
        string lastName;
        readonly List<XElement> elements;
        static readonly List<PartLinkSet> EmptyLinkList = new List<PartLinkSet>(0);
        static readonly PartLinkSet[] EmptyLinks = new PartLinkSet[0];
        /// <summary>
        /// Grown only when a range needs more slots than it holds, and reused across BuildChunks
        /// calls. Slots past the current width may hold data from an earlier call.
        /// </summary>
        CellSlot[] cellSlots;
        /// <summary>
        /// touchedLinks, touchedFragments and ranges are refilled by each InsertRows call.
        /// InsertColumns also reuses ranges.
        /// </summary>
        readonly List<PartLinkSet> touchedLinks;
        readonly List<XmlFragment> touchedFragments;
        readonly List<RangeReference> ranges;
        /// <summary>
        /// InsertRows fills this with the fields it moved. BuildChunks then passes it to
        /// CollectAdjacentEntries.
        /// </summary>
        readonly HashSet<FieldTemplate> updatedFields;
        readonly HashSet<RangeReference> seenRanges;
        /// <summary>
        /// Shared by BuildChunks, which uses it for the bounds inputs, and InsertRows, which uses
        /// it for widened merge results. Each clears it before filling.
        /// </summary>
        readonly List<RangeReference> mergedRanges;

        public SheetBuilder(PackageIndexer indexer, PartIndex partIndex, CancellationToken cancellationToken) {
            this.indexer = indexer;
            this.partIndex = partIndex;
            this.cancellationToken = cancellationToken;
            // The renderer gets the same indexer and token, so its relationship lookups and
            // cancellation match this builder's.
            Renderer = new PartRelationshipProcessor(indexer, cancellationToken);
            sheets = new Dictionary<PackagePart, PartBuilder>();
            rewriters = new List<ChartFormulaRewriter>();
            templateSheetParts = new List<PackagePart>();
            fragmentsByName = new Dictionary<string, XmlFragment[]>();
            pendingFragments = new List<XmlFragment>();
            buffer = new StringBuilder();
            elements = new List<XElement>();
            cellSlots = new CellSlot[0];
            touchedLinks = new List<PartLinkSet>();
            touchedFragments = new List<XmlFragment>();
            ranges = new List<RangeReference>();
            updatedFields = new HashSet<FieldTemplate>();
            seenRanges = new HashSet<RangeReference>();
            mergedRanges = new List<RangeReference>();
        }

        /// <summary>
        /// Must run before any other method, because every later lookup goes through the sheets
        /// dictionary. For each document it collects the link sets, pairs the two linked parts and
        /// the drawing parts, scans the links, and stores a PartBuilder.
        /// </summary>
        public void Populate(List<PartDocument> documents, IEnumerable<PackagePart> linkParts, IEnumerable<PackagePart> firstLinkedParts,
            IEnumerable<PackagePart> drawingParts, IEnumerable<PackagePart> secondLinkedParts, IEnumerable<PackagePart> rewrittenParts,
            IEnumerable<PackagePart> relatedParts, IEnumerable<PackagePart> targetParts) {
            // Relationships are resolved once for all sheets before any per-sheet work, so the
            // renderer already knows every sheet.
            var sheetParts = documents.Select(x => x.Part).ToList();
            templateSheetParts.AddRange(sheetParts);
            Renderer.ResolveRelationships(sheetParts, relatedParts, targetParts);
            foreach (var document in documents) {
                var sheetPart = document.Part;
                // Links are kept in position order, so the scan below and later GetSorted calls
                // visit them top to bottom.
                var links = new SortableRegistry<PartLinkSet>(PartLinkSet.ByPosition);
                var sections = new List<PartRewriter>();
                foreach (var rel in indexer.Relationships.GetRelationshipsByType(sheetPart, StringTable.jbq(12012))) {
                    var fileName = Path.GetFileName(rel.Target);
                    // Parts are matched by file name alone, ignoring directories. First throws
                    // when no link part matches, whereas drawing relations without a part are
                    // skipped.
                    var linkPart = linkParts.First(x => Path.GetFileName(x.Uri.ToString()) == fileName);
                    var link = PartLinkSet.Create(indexer.Relationships, rel, linkPart, sheetPart, buffer, cancellationToken);
                    // Marks the relation id as taken in the shared IdGenerator. Copies made later
                    // in BuildChunks reserve names from that same generator.
                    indexer.IdGenerator.RegisterUsedName(link.RelationId);
                    links.Add(link.RelationId, link);
                }
                var firstLinked = FindLinkedPart(firstLinkedParts, sheetPart, StringTable.jbq(13202));
                var secondLinked = FindLinkedPart(secondLinkedParts, sheetPart, StringTable.jbq(13358));
                // A synchronizer exists only when both linked parts are found. Otherwise the
                // PartBuilder receives null.
                var synchronizer = firstLinked != null && secondLinked != null ? new PartSynchronizer(firstLinked, secondLinked) : null;
                foreach (var rel in indexer.Relationships.GetRelationshipsByType(sheetPart, StringTable.jbq(13518))) {
                    var fileName = Path.GetFileName(rel.Target);
                    var drawingPart = drawingParts.FirstOrDefault(x => Path.GetFileName(x.Uri.ToString()) == fileName);
                    if (drawingPart != null)
                        sections.Add(new PartRewriter(indexer.Relationships, drawingPart, sheetPart));
                }
                // Scanning waits until every link of the sheet is registered, so IsNameReserved
                // sees all of them.
                foreach (var link in links.GetSorted())
                    link.ScanElements(indexer.GetPartByTarget, indexer.GetIdForUri, indexer.IdGenerator.IsNameReserved);
                var builder = new PartBuilder(document, indexer, partIndex, this, synchronizer, sections, links);
                sheets.Add(sheetPart, builder);
            }
            // Rewriters are created after the loop, so templateSheetParts already lists every
            // sheet.
            foreach (var part in rewrittenParts)
                rewriters.Add(ChartFormulaRewriter.Create(part, templateSheetParts, indexer.GetIdForUri, buffer));
        }

        /// <summary>
        /// Returns at once when the renderer has no handlers. The links list is looked up again
        /// only when a writer's package differs from the previous one, so writers grouped by part
        /// share one lookup.
        /// </summary>
        public void ApplyGroups(IEnumerable<SlidingBuffer<DocumentPartWriter>> chunks) {
            PackagePart currentPart = null;
            List<PartLinkSet> links = null;
            if (!Renderer.HasHandlers)
                return;
            foreach (var chunk in chunks) {
                foreach (var writer in chunk.Remaining()) {
                    if (writer.Package != currentPart) {
                        currentPart = writer.Package;
                        // The indexer throws when a writer belongs to a part that Populate never
                        // saw.
                        links = sheets[writer.Package].Parts.GetSorted();
                    }
                    Renderer.ApplyHandlers(writer, links);
                }
            }
        }

        /// <summary>
        /// Relationships are tried in order, and the first one whose target file name matches a
        /// candidate part wins. Returns null when none matches, which leaves the synchronizer
        /// unset.
        /// </summary>
        PackagePart FindLinkedPart(IEnumerable<PackagePart> parts, PackagePart sheetPart, string relationshipType) {
            foreach (var rel in indexer.Relationships.GetRelationshipsByType(sheetPart, relationshipType)) {
                var fileName = Path.GetFileName(rel.Target);
                var part = parts.FirstOrDefault(x => Path.GetFileName(x.Uri.ToString()) == fileName);
                if (part != null)
                    return part;
            }
            return null;
        }

        /// <summary>
        /// An unknown part yields an empty list instead of an exception.
        /// </summary>
        public IEnumerable<string> GetPartNames(PackagePart part) {
            PartBuilder sheet;
            if (!sheets.TryGetValue(part, out sheet))
                return new List<string>(0);
            return sheet.Parts.GetKeys();
        }

        public PartBuilder GetSheet(PackagePart part) {
            return sheets[part];
        }

        /// <summary>
        /// Compares the first value.Length characters of text with value, from the end backwards.
        /// It needs text to be at least that long, or the indexer throws. An empty value always
        /// matches.
        /// </summary>
        static bool MatchesText(StringBuilder text, string value) {
            for (var i = value.Length - 1; i >= 0; i--) {
                if (text[i] != value[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// With a null target, existing is returned unchanged and registry is not touched, so
        /// registry may be null in that case. Otherwise the result lists the source copies first
        /// and the existing fragments after them. For example, 2 source fragments and 1 existing
        /// one give 3 entries.
        /// </summary>
        static XmlFragment[] OffsetFragments(string target, SortableRegistry<XmlFragment> registry, XmlFragment[] source, XmlFragment[] existing, int offset, NameRegistry names, Dictionary<string, string> renames) {
            if (target == null)
                return existing;
            var result = new XmlFragment[source.Length + existing.Length];
            for (var i = 0; i < source.Length; i++) {
                var fragment = source[i];
                // Each copy reserves a fresh part name. renames maps the source key to the newest
                // copy's key, so later copies overwrite earlier mappings.
                var copy = fragment.WithOffset(offset, target, names.ReservePartName());
                result[i] = copy;
                registry.Add(copy.Key, copy);
                renames[fragment.Key] = copy.Key;
            }
            for (var i = 0; i < existing.Length; i++)
                result[source.Length + i] = existing[i];
            return result;
        }

        /// <summary>
        /// Repeats the row range count times. A count of 0 empties the range, and a count of 1
        /// changes layout only through NotifyRewriters. For larger counts, rows are inserted and
        /// every copy is written below the range. Chunk k-1 describes copy k.
        /// </summary>
        public SheetChunk[] BuildChunks(List<DocumentPartWriter> writers, int count, RangeReference range, PartLinkSet link, XmlFragment[] fragments, XmlFragment[] sourceFragments) {
            var sheetPart = range.SheetPart;
            var sheet = GetSheet(sheetPart);
            var links = sheet.Parts;
            // Without an explicit link, the sheet's links lying after the range are taken along.
            // Otherwise the result is the shared empty list, which must not be modified.
            var touched = link == null && !links.IsEmpty() ? links.GetSorted().FindAll(x => x.Relations.IsAfter(range)) : EmptyLinkList;
            PartBuilder.SegmentNode first = null;
            var minPosition = int.MaxValue;
            // The starting node is the owner of the lowest-positioned table entry across the
            // writers. Without one, the search falls back to the sheet's first node.
            foreach (var writer in writers) {
                if (writer.TableNode != null && writer.TableNode.GetPosition() < minPosition) {
                    first = writer.TableNode.GetOwnerNode();
                    minPosition = first.Position;
                }
            }
            if (first == null)
                first = sheet.GetFirstNode();
            // One slot per row of the range, so width counts rows here.
            var width = range.RowCount();
            if (cellSlots.Length < width)
                cellSlots = new CellSlot[width];
            // Refers to the shared array, which may be longer than width. Only the first width
            // slots belong to this call.
            var cells = cellSlots;
            var node = first;
            if (first == null) {
                for (var k = 0; k < width; k++)
                    cells[k] = new CellSlot(null, k + range.GetFirstRow());
            } else {
                // Only rows up to the sheet's last node position are searched. With width 5 and a
                // last position of 3, slots 0–2 are looked up and slots 3–4 get no node.
                var known = Math.Min(width, sheet.GetLastNode().Position);
                var index = 0;
                for (; index < known; index++) {
                    var column = index + range.GetFirstRow();
                    var found = sheet.FindNodeNear(node, column);
                    // The search hint moves only on a hit, so the next lookup starts from the last
                    // match.
                    node = found ?? node;
                    cells[index] = new CellSlot(found, column);
                }
                for (; index < width; index++)
                    cells[index] = new CellSlot(null, index + range.GetFirstRow());
            }
            // A count of 0 yields one chunk for the emptied range, and a count of n yields n-1
            // chunks. For example, 4 gives 3 chunks and 1 gives an empty array.
            var chunks = new SheetChunk[count == 0 ? 1 : count - 1];
            var registry = indexer.GetFragments(range.SheetPart);
            var images = indexer.GetBookmarks(sheetPart);
            var innerFragments = EmptyFragments;
            // shift is the number of added rows and total is one more. Width 3 with count 4 gives
            // shift 9 and total 10. A count of 0 makes shift negative.
            var shift = width * (count - 1);
            var total = shift + 1;
            var hasHandler = Renderer.HasHandlerFor(sheetPart);
            if (count == 0) {
                // Collects the range's cells into the chunk and removes them from their nodes.
                chunks[0] = BuildEmptyChunk(range, cells, width, link, fragments);
                // The source fragments and stale index entries are dropped only when no link owns
                // the range.
                if (link == null && sourceFragments.Length > 0) {
                    foreach (var fragment in sourceFragments)
                        registry.Remove(fragment.Key);
                    partIndex.PruneStaleEntries(range);
                }
                // Each touched link leaves the sheet registry and has its parts saved.
                foreach (var item in touched) {
                    links.Remove(item.RelationId);
                    item.SaveParts();
                }
                var stale = new List<string>();
                // Fragments whose target lies before the range are removed, except one whose
                // target is the range object itself. Keys are gathered first and removed
                // afterwards, so the registry stays unchanged while its sorted view is being read.
                foreach (var fragment in registry.GetSorted()) {
                    if (!ReferenceEquals(fragment.Target, range) && fragment.Target.IsBefore(range))
                        stale.Add(fragment.Key);
                }
                foreach (var key in stale)
                    registry.Remove(key);
                var marked = HasMarkedNodes(cells, width);
                // Attribute24 is set to "1" on a node for each slot's row when a node exists and
                // any of three conditions holds. The slots are marked, or the range starts at
                // column 0 and ends at the fixed end cell, or every slot's entries fall inside the
                // range columns.
                if (node != null
                    && (marked
                        || range.GetFirstColumn() == 0 && range.GetEndCell() == StringTable.jbq(13672)
                        || cells.Take(width).All(x => x.OverlapsRows(range.GetFirstColumn(), range.GetLastColumn())))) {
                    for (var k = 0; k < width; k++) {
                        var hidden = sheet.GetOrCreateNode(cells[k].StartRow, null);
                        hidden.Attribute24 = "1";
                    }
                }
            } else {
                // The bounds are built from the range together with each fragment target, writer
                // resolver and table target.
                mergedRanges.Clear();
                foreach (var fragment in fragments)
                    mergedRanges.Add(fragment.Target);
                foreach (var writer in writers) {
                    if (writer.Resolver != null)
                        mergedRanges.Add(writer.Resolver);
                    if (writer.TableNode != null && writer.TableNode.Tables != null) {
                        foreach (var table in writer.TableNode.Tables)
                            mergedRanges.Add(table.Target);
                    }
                }
                var bounds = range.BoundWith(mergedRanges, partIndex);
                var lastPosition = 0;
                PartBuilder.SegmentNode last = null;
                // lastPosition stays 0 when no starting node was found.
                if (first != null) {
                    var lastNode = sheet.GetLastNode();
                    lastPosition = lastNode.Position;
                    last = lastNode;
                }
                var hyperlinks = indexer.GetHyperlinks(sheetPart);
                List<PartIndex.IndexEntry> adjacent = null;
                // Fields are worth checking only when the sheet has hyperlinks and some slot holds
                // an entry with a formula element.
                var hasValueCells = hyperlinks.Count > 0
                    && cells.Take(width).Any(x => x.Node != null && x.Node.Entries != null && x.Node.Entries.Any(e => e.FormulaElement != null));
                var renames = new Dictionary<string, string>();
                // Each touched link first maps to itself. The mapping changes only when one of its
                // copies reports changed links.
                if (touched != null) {
                    foreach (var item in touched)
                        renames[item.RelationId] = item.RelationId;
                }
                var hasBound = false;
                if (count > 1) {
                    var bound = hasValueCells
                        ? hyperlinks.FindAll(x => x.IsOwnedBy(range) || renames.Count > 0 && x.HasOverrideValue() && renames.ContainsKey(x.GetOverrideValue()))
                        : null;
                    // The shift is capped at 1048576 rows. Width 1000 with count 1050 gives shift
                    // 1049000, which throws with the range text, the count and the sheet id.
                    if (shift > 1048576) {
                        var name = indexer.GetIdForUri(sheetPart.Uri);
                        buffer.Clear();
                        range.AppendTo(buffer);
                        throw new ArgumentException(StringTable.jbq(13688) + buffer.ToString() + StringTable.jbq(13798) + count + StringTable.jbq(13808) + name + StringTable.jbq(13846));
                    }
                    updatedFields.Clear();
                    // Rows are inserted only when the sheet has nodes below the range. Marked
                    // slots widen the insert target to the fixed start and end cells over the
                    // bounds' rows.
                    if (lastPosition > range.GetLastRow()) {
                        var marked = HasMarkedNodes(cells, width);
                        var target = marked
                            ? new RangeReference(bounds.SheetPart, StringTable.jbq(13946), bounds.GetFirstRow(), StringTable.jbq(13672), bounds.GetLastRow())
                            : bounds;
                        InsertRows(sheetPart, target, hyperlinks, images, first, shift, range.GetLastRow() + 1);
                        // Insertion moves the nodes, so the last node and its position are read
                        // again.
                        var newLast = sheet.GetLastNode();
                        lastPosition = newLast.Position;
                        last = newLast;
                    }
                    // updatedFields holds what InsertRows moved, or stays empty when no insertion
                    // ran.
                    adjacent = partIndex.CollectAdjacentEntries(writers, bounds, range, shift, updatedFields);
                    // Only rows shift here, so both the XmlName32 and Dimension references grow by
                    // shift rows.
                    ShiftReferences(sheet.Source.Document, shift, 0);
                    // The inner fragments are found once and shared by every chunk.
                    innerFragments = CollectInnerFragments(writers, range);
                    if (bound != null) {
                        hasBound = bound.Count > 0;
                        for (var k = 0; k < bound.Count; k++) {
                            var field = bound[k];
                            // Sources are updated only for bound fields that reference this sheet
                            // or carry an override value.
                            if (field.ReferencesPart(range.SheetPart) || field.HasOverrideValue())
                                field.UpdateSources(range, shift);
                        }
                    }
                }
                // Both values are null when there are no source fragments. OffsetFragments then
                // returns the fragments unchanged.
                var fragmentRegistry = sourceFragments.Length > 0 ? registry : null;
                var sourceTarget = sourceFragments.Length > 0 ? indexer.GetIdForUri(sourceFragments[0].Target.SheetPart.Uri) : null;
                // Copies are placed from the range's last row downward. position is incremented
                // before each placement.
                var position = cells[width - 1].StartRow;
                var copyIndex = 0;
                var counter = 0;
                // This fast path handles one row with no touched links and no index entries, where
                // that row is the sheet's last node and its entries start and end exactly at the
                // range columns. It copies by appending nodes.
                var singleColumn = touched.Count == 0 && width == 1 && node != null && last != null
                    && last.Entries != null && last.Entries.Count > 0
                    && lastPosition == node.Position
                    && !partIndex.HasEntries(sheetPart)
                    && position == last.Entries[0].GetPosition()
                    && range.GetFirstColumn() == last.Entries[0].Start
                    && range.GetLastColumn() == last.Entries.Last().Start;
                if (singleColumn) {
                    var source = cells[0].Node;
                    while (++copyIndex < count) {
                        // Cancellation is checked once every 1024 iterations to keep the check
                        // cheap.
                        if (++counter == 1024) {
                            cancellationToken.ThrowIfCancellationRequested();
                            counter = 0;
                        }
                        position++;
                        var copies = OffsetFragments(sourceTarget, fragmentRegistry, sourceFragments, fragments, copyIndex, indexer.IdGenerator, renames);
                        sheet.AppendNode(position, source, range, renames);
                        // With a single row, the chunk's row offset equals copyIndex.
                        chunks[copyIndex - 1] = new SheetChunk(this, null, hasBound, hasHandler, range.ShiftRows(copyIndex), link, EmptyLinks, innerFragments, copies);
                    }
                } else {
                    // Each slot records which of its entries fall inside the bounds' columns, and
                    // CopyFrom and CopyTextFrom use those indexes.
                    for (var k = 0; k < width; k++)
                        cells[k].ApplyRange(bounds);
                    // last starts at the first node and is walked to each copy's position.
                    last = node;
                    while (++copyIndex < count) {
                        var offset = copyIndex * width;
                        // Every copy gets its own link copies, offset by copyIndex × width rows
                        // and registered on the sheet.
                        var copiedLinks = new PartLinkSet[touched.Count];
                        for (var k = 0; k < touched.Count; k++) {
                            var original = touched[k];
                            var copy = touched[k].CreateCopy(indexer.IdGenerator, offset, indexer.GetPartByTarget, indexer.GetIdForUri, indexer.IdGenerator.IsNameReserved);
                            copiedLinks[k] = copy;
                            links.Add(copy.RelationId, copy);
                            if (original.HasChangedLinks()) {
                                renames[original.RelationId] = copy.RelationId;
                                copy.ScanElements(indexer.GetPartByTarget, indexer.GetIdForUri, indexer.IdGenerator.IsNameReserved);
                            }
                        }
                        var copies = OffsetFragments(sourceTarget, fragmentRegistry, sourceFragments, fragments, offset, indexer.IdGenerator, renames);
                        // Moves last to the node nearest position: backward while it lies past
                        // position, then forward while it lies before position and has a
                        // successor.
                        while (last != null && last.Position > position)
                            last = last.PreviousNode;
                        while (last != null && last.NextNode != null && last.Position < position)
                            last = last.NextNode;
                        for (var k = 0; k < width; k++) {
                            var cell = cells[k];
                            position++;
                            // Slots without a node leave an empty row, but position still advances
                            // past it.
                            if (cell.Node != null) {
                                if (++counter == 1024) {
                                    cancellationToken.ThrowIfCancellationRequested();
                                    counter = 0;
                                }
                                // Past the old last row, or at the end of the list, nodes are
                                // appended. Otherwise an existing node at that row is reused or a
                                // new one created, and then overwritten.
                                if (position > lastPosition || last.NextNode == null) {
                                    last = sheet.AppendNode(position, cell.Node, range, renames);
                                    last.CopyTextFrom(cell.Node, cell.EntryIndex, cell.CurrentIndex, range);
                                } else {
                                    last = sheet.GetOrCreateNode(position, cell.Node);
                                    last.CopyFrom(cell.Node, cell.EntryIndex, cell.CurrentIndex, range, renames);
                                }
                            }
                        }
                        // Copies the adjacent index entries down by the copy's row offset.
                        if (adjacent != null)
                            partIndex.DuplicateEntries(adjacent, 0, offset);
                        chunks[copyIndex - 1] = new SheetChunk(this, null, hasBound, hasHandler, range.ShiftRows(offset), link, copiedLinks, innerFragments, copies);
                    }
                }
                if (count > 1) {
                    // n is fixed first because AddScaledLinear is given the images list and may
                    // add to it.
                    for (int n = images.Count, k = 0; k < n; k++) {
                        var image = images[k];
                        if (image.Scaler.IsBefore(bounds)) {
                            // An image spanning exactly the bounds is stretched by shift. A
                            // shorter image is instead replicated count - 1 times across the
                            // repeats.
                            if (image.Scaler.RowCount() == bounds.RowCount())
                                image.Scaler.ResizeBy(shift, 0);
                            else
                                image.AddScaledLinear(count - 1, bounds.RowCount(), images);
                        } else if (image.Scaler.IsAfter(bounds) || bounds.IsBefore(image.Scaler)) {
                            // Images after the bounds, or ones the bounds lie before, grow by the
                            // added rows.
                            image.Scaler.ResizeBy(shift, 0);
                        }
                    }
                }
            }
            // Counts are committed only when copies were made. The link and fragments receive
            // total, and the inner fragments move by shift rows.
            if (count > 1) {
                if (link != null)
                    link.Commit(total);
                foreach (var fragment in fragments)
                    fragment.MarkChanged(total);
                foreach (var fragment in innerFragments)
                    fragment.MarkRange(shift, 0);
            }
            // Rewriters and the renderer are told about the range for every count, including 0 and
            // 1.
            NotifyRewriters(sheetPart, range, total);
            return chunks;
        }

        /// <summary>
        /// A slot counts as marked when its node has an Attribute27 value that differs from the fixed
        /// comparison string. Only the first width slots are checked.
        /// </summary>
        static bool HasMarkedNodes(CellSlot[] cells, int width) {
            for (var i = 0; i < width; i++) {
                var cell = cells[i];
                if (cell.Node != null && cell.Node.Attribute27 != null && cell.Node.Attribute27 != StringTable.jbq(11674))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each table fragment is taken once, and only when the range lies before its target and
        /// the two ranges differ. When none qualify, the shared empty array is returned.
        /// </summary>
        static XmlFragment[] CollectInnerFragments(List<DocumentPartWriter> writers, RangeReference range) {
            var seen = new HashSet<XmlFragment>();
            var result = new List<XmlFragment>(0);
            foreach (var writer in writers) {
                if (writer.TableNode != null && writer.TableNode.Tables != null) {
                    foreach (var fragment in writer.TableNode.Tables) {
                        if (seen.Add(fragment) && range.IsBefore(fragment.Target) && !range.IsSameRange(fragment.Target))
                            result.Add(fragment);
                    }
                }
            }
            if (result.Count == 0)
                return EmptyFragments;
            return result.ToArray();
        }

        /// <summary>
        /// Returns false without changes when there are no columns. It throws when the writer has
        /// no table entry. Otherwise it inserts rows and columns for the data, sets headers, and
        /// writes each cell through setter and reader.
        /// </summary>
        bool WriteTable(DocumentPartWriter writer, Action<PartBuilder.SegmentEntry, object> setter, Func<int, int, object> reader, int rows, int columns, string[] headers) {
            if (columns == 0)
                return false;
            var entry = writer.TableNode;
            if (entry == null)
                throw new ArgumentException(StringTable.jbq(13952));
            var sheet = GetSheet(writer.Package);
            var location = entry.Location();
            var table = writer.Table();
            // target is the entry's row across columns cells. A table of 3 columns starting at
            // entry column s spans s to s+2 on that row.
            var target = RangeReference.Parse(writer.Package, location + StringTable.jbq(32) + RangeReference.ColumnNameAt(entry.Start + columns - 1) + entry.GetPosition());
            var firstColumn = RangeReference.ColumnNameAt(entry.Start);
            // area is the first column from the entry's row down across rows rows.
            var area = RangeReference.Parse(writer.Package, location + StringTable.jbq(32) + firstColumn + (entry.GetPosition() + rows - 1));
            if (writer.TryGetSpan(target.GetFirstColumn(), target.GetLastColumn())) {
                var lastPosition = sheet.GetLastNode().Position;
                // When the writer has a span over the target columns, area is rebuilt from the
                // first column down to the last node's row plus rows.
                area = RangeReference.Parse(writer.Package, firstColumn + StringTable.jbq(14048) + firstColumn + (lastPosition + rows));
            }
            var row = entry.GetPosition();
            var hyperlinks = indexer.GetHyperlinks(writer.Package);
            var images = indexer.GetBookmarks(writer.Package);
            var keepText = writer.ContainsSegment(StringTable.jbq(544));
            // The entry row already holds one row. Without headers, rows-1 rows are added. With
            // headers, rows are added, because the header takes the entry row and the data starts
            // below it.
            var inserted = rows - (headers != null ? 0 : 1);
            var node = entry.GetOwnerNode();
            if (rows > 0 && inserted > 0 && !keepText)
                InsertRows(writer.Package, target, hyperlinks, images, node, inserted, target.GetLastRow() + 1);
            // InsertColumns adds count-1 columns, so columns is passed to get columns-1 new ones.
            if (columns > 1)
                InsertColumns(sheet, area, hyperlinks, images, columns);
            if (table == null) {
                var region = new RangeReference(writer.Package, target.GetStartCell(), target.GetFirstRow(), target.GetEndCell(), area.GetLastRow());
                // Without a table, a new fragment covers the target columns from the entry's row
                // down to area's last row.
                indexer.AddFragment(XmlFragment.Create(region, indexer.IdGenerator.ReservePartName(), buffer));
            }
            if (table != null) {
                if (headers == null) {
                    // Generated names are the fixed prefix followed by 1 through columns.
                    headers = Enumerable.Range(1, columns).Select(x => StringTable.jbq(14056) + x).ToArray();
                } else {
                    var counts = headers
                        .GroupBy(x => x)
                        .Select(g => new { key = g.Key, count = g.Count() })
                        .ToDictionary(x => x.key, x => x.count);
                    var next = 1;
                    for (var k = 0; k < headers.Length; k++) {
                        var header = headers[k];
                        // Empty or duplicate headers are replaced by the prefix and the next
                        // unused number. For example, {"A","A",""} becomes three generated names,
                        // skipping any name already present among the headers.
                        if (header.Length <= 0 || counts[header] != 1) {
                            string name;
                            do {
                                name = StringTable.jbq(14056) + next++;
                            } while (counts.ContainsKey(name));
                            headers[k] = name;
                        }
                    }
                }
                // The table grows by rows-1 rows and by the columns beyond its current span.
                table.AppendLinkElements(rows - 1, columns - table.Relations.ColumnSpan(), headers);
                if (table.IsExternal && columns > 0) {
                    var headerRow = entry.GetPosition() - 1;
                    // An external table's headers go into the row above the entry, so an entry in
                    // row 1 is rejected.
                    if (headerRow == 0)
                        throw new ArgumentException(StringTable.jbq(14072) + writer.Name + StringTable.jbq(14088));
                    var headerNode = entry.GetOwnerNode().PreviousNode;
                    // The previous node is reused only when it sits exactly on the header row.
                    if (headerNode == null || headerNode.Position != headerRow)
                        headerNode = sheet.GetOrCreateNode(headerRow, null);
                    for (var k = 0; k < columns; k++) {
                        var cell = headerNode.GetOrAddEntry(k + target.GetFirstColumn());
                        setter(cell, headers[k]);
                    }
                }
            } else if (headers != null) {
                // Without a table, headers are written into the entry's row and the data starts
                // one row lower.
                for (var k = 0; k < columns; k++) {
                    var cell = node.GetOrAddEntry(k + target.GetFirstColumn());
                    setter(cell, headers[k]);
                }
                row++;
            }
            if (rows == 0) {
                // With no rows, each column of the entry's row receives an empty string.
                for (var k = 0; k < columns; k++) {
                    var cell = node.GetOrAddEntry(k + target.GetFirstColumn());
                    setter(cell, string.Empty);
                }
            } else {
                // The sparse path needs more than one column, the segment flag and a parsable
                // location. Otherwise every cell is written.
                var sparse = columns > 1 && writer.ContainsSegment(StringTable.jbq(14174));
                var qualified = RangeReference.ParseQualified(name => writer.Package, writer.Package, location);
                // With keepText set, cells keep their own text. Otherwise the entry's text is
                // copied into each written cell.
                var text = keepText ? null : writer.TableNode.Text;
                var counter = 0;
                var rowIndex = 0;
                while (rowIndex < rows) {
                    // The previous node is passed as a hint, so consecutive rows are found or
                    // created in order.
                    node = sheet.GetOrCreateNode(row, node);
                    if (sparse && qualified != null) {
                        PartIndex.IndexEntry gap = null;
                        // This loop runs to target.ColumnSpan(), while the dense branch runs to
                        // columns.
                        for (var column = 0; column < target.ColumnSpan(); column++) {
                            if (++counter == 1024) {
                                cancellationToken.ThrowIfCancellationRequested();
                                counter = 0;
                            }
                            var value = reader(rowIndex, column);
                            // Null and DBNull values from column 1 onward start or widen a gap
                            // entry, one column per empty cell. The entry is refreshed when a
                            // value follows or the row ends. For [x, null, null, y], one gap
                            // starts at column 1, widens twice and is refreshed at column 3.
                            if (value != null && value != DBNull.Value) {
                                if (gap != null)
                                    gap.Refresh();
                                gap = null;
                                var cell = node.GetOrAddEntry(column + target.GetFirstColumn());
                                setter(cell, value);
                                if (text != null)
                                    cell.Text = text;
                            } else if (column > 0) {
                                if (gap == null) {
                                    var region = qualified.ShiftRows(rowIndex).ShiftColumns(column - 1);
                                    gap = partIndex.AddEntry(region, sheet.Source.Document);
                                }
                                gap.Region.ResizeBy(0, 1);
                            }
                        }
                        if (gap != null)
                            gap.Refresh();
                    } else {
                        for (var column = 0; column < columns; column++) {
                            if (++counter == 1024) {
                                cancellationToken.ThrowIfCancellationRequested();
                                counter = 0;
                            }
                            var cell = node.GetOrAddEntry(column + target.GetFirstColumn());
                            setter(cell, reader(rowIndex, column));
                            if (text != null)
                                cell.Text = text;
                        }
                    }
                    rowIndex++;
                    row++;
                }
            }
            return true;
        }

        /// <summary>
        /// Headers come from the column captions, and cells are read as Rows[row][column]. The row
        /// and column counts are taken from the table.
        /// </summary>
        public bool WriteDataTable(Action<PartBuilder.SegmentEntry, object> setter, DocumentPartWriter writer, DataTable table) {
            var headers = table.Columns.Cast<DataColumn>().Select(x => x.Caption).ToArray();
            return WriteTable(writer, setter, (row, column) => table.Rows[row][column], table.Rows.Count, table.Columns.Count, headers);
        }

        public bool WriteArray(Action<PartBuilder.SegmentEntry, object> setter, DocumentPartWriter writer, Array data) {
            // The array must have two dimensions, since GetLength(1) throws otherwise.
            var rows = data.GetLength(0);
            var columns = data.GetLength(1);
            // With the header segment present and non-empty data, row 0 supplies the headers, with
            // null read as empty. The reader then skips that row, so a 4×3 array writes 3 data
            // rows.
            var headers = writer.ContainsSegment(StringTable.jbq(14200)) && rows > 0 && columns > 0
                ? Enumerable.Range(0, columns).Select(x => (data.GetValue(0, x) ?? string.Empty).ToString()).ToArray()
                : null;
            var rowOffset = 0;
            if (headers != null) {
                rows--;
                rowOffset = 1;
            }
            return WriteTable(writer, setter, (row, column) => data.GetValue(row + rowOffset, column), rows, columns, headers);
        }

        public bool WriteJaggedArray(Action<PartBuilder.SegmentEntry, object> setter, DocumentPartWriter writer, Array[] data) {
            var rows = data.Length;
            // The column count comes from the first inner array only.
            var columns = rows > 0 ? data[0].GetLength(0) : 0;
            var headers = writer.ContainsSegment(StringTable.jbq(14200)) && rows > 0 && columns > 0
                ? Enumerable.Range(0, columns).Select(x => (data[0].GetValue(x) ?? string.Empty).ToString()).ToArray()
                : null;
            var rowOffset = 0;
            if (headers != null) {
                rows--;
                rowOffset = 1;
            }
            return WriteTable(writer, setter, (row, column) => data[row + rowOffset].GetValue(column), rows, columns, headers);
        }

        /// <summary>
        /// Chart rewriters run before the renderer sees the same range and count.
        /// </summary>
        void NotifyRewriters(PackagePart part, RangeReference range, int count) {
            foreach (var rewriter in rewriters)
                rewriter.ExtendFollowing(part, range, count);
            Renderer.ProcessPart(part, range, count);
        }

        /// <summary>
        /// Shifts everything below the range down by count rows. It collects affected links and
        /// fragments, merges their ranges, and resolves node blocks from the bottom upward so each
        /// block moves once, then tells the rewriters and the renderer.
        /// </summary>
        void InsertRows(PackagePart part, RangeReference range, List<FieldTemplate> fields, List<ResponsiveImage> images, PartBuilder.SegmentNode node, int count, int start) {
            var sheet = GetSheet(part);
            touchedLinks.Clear();
            touchedFragments.Clear();
            ranges.Clear();
            var links = sheet.Parts;
            foreach (var link in links.GetSorted()) {
                if (link.MatchesTarget(range))
                    touchedLinks.Add(link);
            }
            XmlFragment anchor = null;
            foreach (var fragment in indexer.GetFragments(part).GetSorted()) {
                // Whole-column fragments are never moved here. Among whole-row ones, the one
                // with the smallest first row becomes the anchor. Links and
                // fragments at or beyond the anchor are not collected for separate resolution.
                if (fragment.Target.OverlapsRows(range) && !fragment.Target.IsWholeColumns) {
                    if (fragment.Target.IsWholeRows) {
                        if (anchor == null || anchor.Target.GetFirstRow() > fragment.Target.GetFirstRow())
                            anchor = fragment;
                    }
                    touchedFragments.Add(fragment);
                }
            }
            // end is the last row before any moves. It is lowered as merged blocks are resolved.
            var end = sheet.GetLastNode().Position;
            var text = buffer;
            foreach (var link in touchedLinks) {
                text.Length = 0;
                link.Relations.AppendTo(text);
                if (anchor == null || link.Relations.GetFirstRow() < anchor.Target.GetFirstRow())
                    ranges.Add(RangeReference.Parse(link.Relations.SheetPart, text.ToString()));
            }
            foreach (var fragment in touchedFragments) {
                var target = fragment.Target;
                text.Length = 0;
                target.AppendTo(text);
                if (!target.IsWholeRows && (anchor == null || target.GetFirstRow() < anchor.Target.GetFirstRow()) || ReferenceEquals(fragment, anchor))
                    ranges.Add(RangeReference.Parse(target.SheetPart, text.ToString()));
            }
            updatedFields.Clear();
            // Fields outside the range have their targets moved and are remembered in
            // updatedFields.
            foreach (var field in fields) {
                if (!field.IsOwnedBy(range)) {
                    field.UpdateTargets(range, count);
                    updatedFields.Add(field);
                }
            }
            // Images overlapping the rows grow downward by count.
            foreach (var image in images) {
                if (image.Scaler.OverlapsRows(range))
                    image.Scaler.ExtendDown(count);
            }
            foreach (var link in touchedLinks)
                link.ApplyIndex(count);
            foreach (var fragment in touchedFragments)
                fragment.MarkModified(count);
            // limit caps the rows a rewriter extends. It starts unbounded and falls to just above
            // each merged block.
            var limit = int.MaxValue;
            if (ranges.Count > 0) {
                seenRanges.Clear();
                mergedRanges.Clear();
                // Sorting by first row and then by span puts overlapping ranges next to each
                // other. The scan below can then union every neighbour that overlaps.
                ranges.Sort((left, right) => left.GetFirstRow() == right.GetFirstRow()
                    ? left.RowCount() - right.RowCount()
                    : left.GetFirstRow() - right.GetFirstRow());
                for (var i = 0; i < ranges.Count; i++) {
                    var current = ranges[i];
                    var before = i - 1;
                    while (before >= 0 && ranges[before].OverlapsColumns(current))
                        before--;
                    var after = i + 1;
                    while (after < ranges.Count && ranges[after].OverlapsColumns(current))
                        after++;
                    // A range with no overlapping neighbour is used as it is. Otherwise the
                    // overlapping run around it is unioned.
                    var merged = before == i - 1 && after == i + 1
                        ? current
                        : RangeReference.Union(ranges.GetRange(before + 1, after - before - 1), true, true);
                    // Only merged ranges reaching outside the range's columns are kept. seenRanges
                    // drops duplicates, and each kept one is widened to cover the range's columns
                    // as well.
                    if (merged.GetFirstColumn() < range.GetFirstColumn() || merged.GetLastColumn() > range.GetLastColumn()) {
                        if (seenRanges.Add(merged)) {
                            var top = Math.Min(merged.GetFirstColumn(), range.GetFirstColumn());
                            var bottom = Math.Max(merged.GetLastColumn(), range.GetLastColumn());
                            if (merged.GetFirstColumn() != top && top != -1 || merged.GetLastColumn() != bottom && bottom != -1)
                                mergedRanges.Add(new RangeReference(merged.SheetPart, RangeReference.ColumnNameAt(top), merged.GetFirstRow(), RangeReference.ColumnNameAt(bottom), merged.GetLastRow()));
                            else
                                mergedRanges.Add(merged);
                        }
                    }
                }
                // Blocks are resolved from the bottom up. With end 100 and merged blocks at rows
                // 50 and 20, rows 50–100 are resolved, then rows 20–49, and then from start to row
                // 19 below if start is 19 or less.
                for (var i = mergedRanges.Count - 1; i >= 0; i--) {
                    var merged = mergedRanges[i];
                    ResolveRange(merged, node, merged.GetFirstRow(), end, count);
                    foreach (var rewriter in rewriters)
                        rewriter.ExtendRows(part, merged, merged.GetFirstRow(), limit, count);
                    limit = end = merged.GetFirstRow() - 1;
                }
            }
            // Skipped when the merged blocks already reached down to start.
            if (end >= start)
                ResolveRange(range, node, start, end, count);
            foreach (var rewriter in rewriters)
                rewriter.ExtendRows(part, range, start, limit, count);
            Renderer.RenderPart(part, range, count);
        }

        /// <summary>
        /// Appends to result without clearing it, so callers can gather from several ranges.
        /// </summary>
        public void CollectXmlRanges(XDocument document, RangeReference range, List<RangeReference> result) {
            foreach (var entry in partIndex.FindContainedEntries(range, document))
                result.Add(entry.Region);
        }

        /// <summary>
        /// Repeats a column range count times. A count of 0 blanks the writers and, for full-height
        /// ranges, sets XmlName25 on the overlapping column definitions. A count above 1 inserts
        /// the columns, moves index entries and returns count-1 chunks.
        /// </summary>
        public SheetChunk[] SplitIntoSheets(List<DocumentPartWriter> writers, PartBuilder sheet, RangeReference range, int count) {
            var sheetPart = sheet.Source.Part;
            if (count == 0) {
                var lastPosition = sheet.GetLastNode().Position;
                // The range is full height when it starts at row 1 and reaches the sheet's last
                // node.
                var wholeRows = range.GetFirstRow() == 1 && !(range.GetLastRow() < lastPosition);
                foreach (var writer in writers)
                    writer.Dispatch(string.Empty);
                var cols = sheet.Source.Document.Root.Element(XmlNames.Columns);
                if (wholeRows && cols != null) {
                    // Column elements use 1-based min and max, hence the +1 on the 0-based range
                    // columns. Elements whose XmlName25 is already "1" are left alone.
                    var spans = (from el in cols.Elements()
                                 let min = el.Attribute("min")
                                 let max = el.Attribute("max")
                                 let hidden = el.Attribute(XmlNames.XmlName25)
                                 where min != null && max != null && (hidden == null || hidden.Value != "1")
                                 let minVal = PackageHelper.ParseDigits(min.Value)
                                 let maxVal = PackageHelper.ParseDigits(max.Value)
                                 where range.GetLastColumn() + 1 >= minVal && range.GetFirstColumn() + 1 <= maxVal
                                 select new { el, minVal, maxVal }).ToList();
                    foreach (var span in spans) {
                        // Elements reaching outside the range are split. For range columns 2–3 and
                        // an element spanning 1–10, the result is 1–2, a marked 3–4, and 5–10.
                        if (span.minVal < range.GetFirstColumn() + 1) {
                            var before = new XElement(span.el);
                            before.SetAttributeValue("max", range.GetFirstColumn());
                            span.el.AddBeforeSelf(before);
                            span.el.SetAttributeValue("min", range.GetFirstColumn() + 1);
                        }
                        if (span.maxVal > range.GetLastColumn() + 1) {
                            var after = new XElement(span.el);
                            after.SetAttributeValue("min", range.GetLastColumn() + 2);
                            span.el.AddAfterSelf(after);
                            span.el.SetAttributeValue("max", range.GetLastColumn() + 1);
                        }
                        span.el.SetAttributeValue(XmlNames.XmlName25, "1");
                    }
                }
                return new SheetChunk[0];
            }
            var hyperlinks = indexer.GetHyperlinks(sheetPart);
            var images = indexer.GetBookmarks(sheetPart);
            // shift is the number of added positions. For example, 3 repeats of a 4-column range give
            // 8. InsertColumns receives shift + 1 because it adds count - 1.
            var shift = (count - 1) * range.ColumnSpan();
            // InsertColumns may widen the range's rows, so the returned range replaces it.
            if (count > 1)
                range = InsertColumns(sheet, range, hyperlinks, images, shift + 1);
            var chunks = new SheetChunk[count - 1];
            var noLinks = new PartLinkSet[0];
            var noFragments = new XmlFragment[0];
            // Entries matching the range are duplicated for each copy. The following entries are
            // the other contained entries reaching past the range's first column.
            var matching = partIndex.FindMatchingEntries(range, sheet.Source.Document);
            var following = partIndex.FindContainedEntries(range, sheet.Source.Document)
                .Except(matching)
                .Where(x => x.Region.GetLastColumn() > range.GetFirstColumn())
                .ToList();
            var innerFragments = CollectInnerFragments(writers, range);
            var hasHandler = Renderer.HasHandlerFor(sheetPart);
            PartBuilder.SegmentNode node = null;
            foreach (var entry in following) {
                var region = entry.Region;
                // Entries starting at or left of the range are widened by shift, and their
                // interior cells are cleared on each row through their last row.
                if (region.GetFirstColumn() <= range.GetFirstColumn()) {
                    region.ResizeBy(0, shift);
                    var current = sheet.FindNodeNear(node, region.GetFirstRow());
                    if (current != null) {
                        node = current;
                        do {
                            current.RemoveEntryRange(region.GetFirstColumn() + 1, region.GetLastColumn());
                            current = current.NextNode;
                            if (current == null)
                                break;
                        } while (current.Position <= region.GetLastRow());
                    }
                } else if (region.GetFirstRow() >= range.GetFirstRow() && region.GetFirstColumn() >= range.GetFirstColumn()) {
                    var current = sheet.FindNodeNear(node, region.GetFirstRow());
                    if (current != null) {
                        node = current;
                        current.RemoveEntryRange(region.GetFirstColumn(), region.GetFirstColumn());
                    }
                    region.MoveBy(shift);
                }
                entry.Refresh();
            }
            for (var k = 0; k < chunks.Length; k++) {
                var offset = (k + 1) * range.ColumnSpan();
                partIndex.DuplicateEntries(matching, offset, 0);
                // Chunk k covers copy k+1, shifted by (k+1) × span columns. It has no template and
                // no links.
                chunks[k] = new SheetChunk(this, null, true, hasHandler, range.ShiftColumns(offset), null, noLinks, innerFragments, noFragments);
            }
            if (count != 1) {
                var total = (count - 1) * range.ColumnSpan();
                foreach (var fragment in innerFragments)
                    fragment.MarkRange(0, total);
            }
            return chunks;
        }

        /// <summary>
        /// count includes the original range, so count-1 columns are added. The range's rows grow
        /// until every overlapping link, section image, fragment and index region whose columns it
        /// covers fits inside it. The widened range is returned.
        /// </summary>
        RangeReference InsertColumns(PartBuilder sheet, RangeReference range, List<FieldTemplate> fields, List<ResponsiveImage> images, int count) {
            var added = count - 1;
            var first = range.GetFirstRow();
            var last = range.GetLastRow();
            var end = sheet.GetLastNode().Position;
            var wholeRows = range.GetFirstRow() == 1 && !(range.GetLastRow() < end);
            var document = sheet.Source.Document;
            // With zero rows, only Dimension moves, by count-1 columns.
            ShiftReferences(document, 0, count - 1);
            var links = sheet.Parts;
            var sections = sheet.Sections;
            var fragments = indexer.GetFragments(sheet.Source.Part);
            if (!wholeRows) {
                // InsertRows leaves its parsed ranges in the shared list, so it is cleared first.
                ranges.Clear();
                foreach (var link in links.GetSorted())
                    ranges.Add(link.Relations);
                foreach (var section in sections)
                    section.CollectImages(ranges);
                foreach (var fragment in fragments.GetSorted())
                    ranges.Add(fragment.Target);
                partIndex.CollectRegions(range.SheetPart, ranges);
                // The loop repeats because taller bounds can bring in further ranges. It stops
                // once first and last no longer change.
                do {
                    range = new RangeReference(range.SheetPart, range.GetStartCell(), first, range.GetEndCell(), last);
                    foreach (var other in ranges) {
                        if (other.CoversColumns(range)) {
                            first = Math.Min(other.GetFirstRow(), first);
                            last = Math.Max(other.GetLastRow(), last);
                        }
                    }
                } while (range.GetFirstRow() != first || range.GetLastRow() != last);
                // The range counts as full height only when its widened rows run exactly from 1 to
                // the last node.
                wholeRows = range.GetFirstRow() == 1 && range.GetLastRow() == end;
            }
            if (wholeRows) {
                var cols = document.Root.Element(XmlNames.Columns);
                var spans = cols != null
                    ? (from el in cols.Elements()
                       let min = el.Attribute("min")
                       let max = el.Attribute("max")
                       where min != null && max != null
                       let minVal = PackageHelper.ParseDigits(min.Value)
                       let maxVal = PackageHelper.ParseDigits(max.Value)
                       where range.GetLastColumn() + 1 >= minVal && range.GetFirstColumn() + 1 <= maxVal
                       select new { el, max, maxVal }).ToList()
                    : null;
                if (spans != null && spans.Count > 0) {
                    var lastSpan = spans[spans.Count - 1];
                    XElement current;
                    if (spans.Count == 1) {
                        // A single definition is stretched by the added columns.
                        lastSpan.max.SetValue(lastSpan.maxVal + added);
                        current = lastSpan.el.NextNode as XElement;
                    } else {
                        var next = range.GetLastColumn() + 1;
                        current = lastSpan.el;
                        // Multiple definitions are copied as a group once per added repeat. With a
                        // span of 2 and 4 added columns, that makes 2 groups, offset by 2 and then
                        // 4.
                        for (int times = added / range.ColumnSpan(), k = 0; k < times; k++) {
                            var width = range.ColumnSpan() * (k + 1);
                            for (var n = 0; n < spans.Count; n++) {
                                var span = spans[n];
                                var copy = new XElement(span.el);
                                current.AddAfterSelf(copy);
                                current = copy;
                                current.SetAttributeValue("min", next + 1);
                                current.SetAttributeValue("max", span.maxVal + width);
                                next = span.maxVal + width;
                            }
                        }
                        current = current.NextNode as XElement;
                    }
                    // Later definitions shift right by added. The loop stops at the first one
                    // whose shifted max would reach 16384, or at one without a max.
                    while (current != null) {
                        var attribute = current.Attribute("min");
                        attribute.SetValue(PackageHelper.ParseDigits(attribute.Value) + added);
                        attribute = current.Attribute("max");
                        if (attribute != null) {
                            var value = PackageHelper.ParseDigits(attribute.Value) + added;
                            if (value >= 16384)
                                break;
                            attribute.SetValue(value);
                            current = current.NextNode as XElement;
                        } else {
                            current = null;
                        }
                    }
                }
            }
            foreach (var link in links.GetSorted()) {
                if (link.IsSameRelation(range))
                    link.ApplyOffset(added);
            }
            // Fragments covering the columns get MarkRemoved. Those after the range, where the
            // range is not before them, move by added columns.
            foreach (var fragment in fragments.GetSorted()) {
                if (fragment.Target.CoversColumns(range))
                    fragment.MarkRemoved(added);
                else if (fragment.Target.IsAfter(range) && !range.IsBefore(fragment.Target))
                    fragment.MarkRange(0, added);
            }
            // Fields owned by the range are updated in place. All others have their sources
            // adjusted.
            foreach (var field in fields) {
                if (field.IsOwnedBy(range))
                    field.ApplyUpdate(range, added);
                else
                    field.ApplyToSources(range, added);
            }
            // Images covering the columns are moved. Images after the range grow by the added
            // columns.
            foreach (var image in images) {
                if (image.Scaler.CoversColumns(range))
                    image.Scaler.MoveBy(added);
                else if (image.Scaler.IsAfter(range) || range.IsBefore(image.Scaler))
                    image.Scaler.ResizeBy(0, added);
            }
            // Cells are repeated before the image loop below, which may add scaled images.
            ShiftNodes(range, added);
            var steps = added / range.ColumnSpan();
            // n is captured because AddScaledStep may append to the list. An image matching the
            // range width is stretched, and any other image is replicated steps times, once per
            // added copy.
            for (int n = images.Count, k = 0; k < n; k++) {
                var image = images[k];
                if (image.Scaler.IsBefore(range)) {
                    if (image.Scaler.ColumnSpan() == range.ColumnSpan())
                        image.Scaler.ResizeBy(0, added);
                    else
                        image.AddScaledStep(steps, range.ColumnSpan(), images);
                }
            }
            partIndex.AdjustEntries(range, added);
            Renderer.ApplyPart(sheet.Source.Part, range, added);
            // The shared list is emptied so no range outlives this call.
            ranges.Clear();
            return range;
        }

        /// <summary>
        /// XmlName32 is shifted only when rows are added. Dimension is shifted by both rows
        /// and columns.
        /// </summary>
        void ShiftReferences(XDocument document, int rows, int columns) {
            if (rows > 0)
                UpdateReference(XmlNames.XmlName32, document, rows, 0);
            UpdateReference(XmlNames.Dimension, document, rows, columns);
        }

        /// <summary>
        /// Rewrites only the end cell of a two-part attribute value. It returns without changes
        /// when the element or attribute is missing, the value does not split into exactly two
        /// parts, or the end cell cannot be parsed.
        /// </summary>
        void UpdateReference(XName name, XDocument document, int rows, int columns) {
            var element = document.Root.Element(name);
            if (element == null)
                return;
            var attribute = element.Attribute(StringTable.jbq(4474));
            if (attribute == null)
                return;
            var parts = attribute.Value.Split(':');
            if (parts.Length != 2)
                return;
            var end = RangeReference.TryParseCell(parts[1]);
            if (!end.HasValue)
                return;
            // The column name comes from the Column field and the row number from the Row field,
            // each moved by its own shift amount.
            var column = RangeReference.ColumnNameAt(end.Value.Column + columns);
            var row = end.Value.Row + rows;
            // The row is capped at 1048576. With rows 5, an end row of 10 becomes 15.
            if (row > 1048576)
                row = 1048576;
            attribute.Value = parts[0] + StringTable.jbq(32) + column + row.ToString();
        }

        /// <summary>
        /// The index is updated before the sheet nodes for the same rows and count.
        /// </summary>
        void ResolveRange(RangeReference range, PartBuilder.SegmentNode node, int from, int to, int count) {
            var sheet = GetSheet(range.SheetPart);
            partIndex.UpdateMatching(range, from, to, count);
            sheet.Resolve(range, node, from, to, count);
        }

        /// <summary>
        /// Every node from the range's first row through its last row repeats the range's cells.
        /// Nothing happens when no node exists at the first row.
        /// </summary>
        void ShiftNodes(RangeReference range, int added) {
            var sheet = GetSheet(range.SheetPart);
            // repeats is the number of whole copies. For example, 8 added positions over a 4-column
            // range give 2.
            var repeats = added / range.ColumnSpan();
            var node = sheet.FindNodeByPosition(range.GetFirstRow());
            while (node != null && node.Position <= range.GetLastRow()) {
                node.Repeat(range, repeats);
                node = node.NextNode;
            }
        }

        /// <summary>
        /// Each slot's entries whose Start lies within the range columns are gathered and then
        /// removed from the node. The chunk carries those removed entries, with both flags false.
        /// </summary>
        SheetChunk BuildEmptyChunk(RangeReference range, CellSlot[] cells, int width, PartLinkSet link, XmlFragment[] fragments) {
            var entries = new List<PartBuilder.SegmentEntry>();
            for (var i = 0; i < width; i++) {
                var cell = cells[i];
                if (cell.Node == null)
                    continue;
                var node = cell.Node;
                var entry = cell.Node.FindEntryFrom(range.GetFirstColumn());
                var lastRow = range.GetLastColumn();
                while (entry != null && entry.Start <= lastRow) {
                    entries.Add(entry);
                    entry = cell.Node.FindEntryFrom(entry.Start + 1);
                }
                node.RemoveEntryRange(range.GetFirstColumn(), range.GetLastColumn());
            }
            return new SheetChunk(this, entries, false, false, range, link, EmptyLinks, EmptyFragments, fragments);
        }

        internal void RenameAll(string oldName, string newName) {
            foreach (var rewriter in rewriters)
                rewriter.RenameSheet(oldName, newName);
        }

        public void CommitAll() {
            // All sheets are saved first, then the rewriters, and the renderer runs last.
            foreach (var pair in sheets)
                pair.Value.Save(cancellationToken);
            foreach (var rewriter in rewriters)
                rewriter.Save(cancellationToken);
            Renderer.Run();
        }

        /// <summary>
        /// Describes one emptied range or one added copy. HasHeader receives the bound-field flag
        /// from BuildChunks and is true for every SplitIntoSheets chunk. IsLast receives whether
        /// the renderer has a handler for the sheet.
        /// </summary>
        public class SheetChunk {
            readonly SheetBuilder owner;
            public readonly List<PartBuilder.SegmentEntry> Entries;
            public readonly RangeReference Range;
            public readonly bool HasHeader;
            public readonly bool IsLast;
            public readonly PartLinkSet Template;
            public readonly PartLinkSet[] Rows;
            public readonly XmlFragment[] Columns;
            public readonly XmlFragment[] Extras;

            public SheetChunk(SheetBuilder owner, List<PartBuilder.SegmentEntry> entries, bool hasHeader, bool isLast, RangeReference range, PartLinkSet template, PartLinkSet[] rows, XmlFragment[] columns, XmlFragment[] extras) {
                this.owner = owner;
                Entries = entries;
                HasHeader = hasHeader;
                IsLast = isLast;
                Range = range;
                Template = template;
                Rows = rows;
                Columns = columns;
                Extras = extras;
            }
        }

        /// <summary>
        /// Pairs a row number with its node, if any. ApplyRange stores the indexes of the entries
        /// inside a column window.
        /// </summary>
        class CellSlot {
            public readonly PartBuilder.SegmentNode Node;
            public readonly int StartRow;
            public int EntryIndex;
            public int CurrentIndex;

            public CellSlot(PartBuilder.SegmentNode node, int startRow) {
                Node = node;
                StartRow = startRow;
            }

            /// <summary>
            /// Leaves both indexes at 0 for empty nodes. Otherwise EntryIndex is the first entry
            /// from the first column, and CurrentIndex advances while the next entry still starts
            /// within the last column.
            /// </summary>
            public void ApplyRange(RangeReference range) {
                if (Node == null || Node.Entries == null || Node.Entries.Count == 0)
                    return;
                EntryIndex = Node.IndexOfEntryFrom(range.GetFirstColumn());
                CurrentIndex = EntryIndex;
                while (CurrentIndex + 1 < Node.Entries.Count && Node.Entries[CurrentIndex + 1].Start <= range.GetLastColumn())
                    CurrentIndex++;
            }

            /// <summary>
            /// An empty slot counts as inside the window. Otherwise the first entry must start at
            /// or after first and the last entry at or before last. Entries starting at 3 and 7
            /// pass for the window 2–8 and fail for 4–8.
            /// </summary>
            internal bool OverlapsRows(int first, int last) {
                if (Node == null || Node.Entries == null || Node.Entries.Count == 0)
                    return true;
                var head = Node.Entries[0];
                var tail = Node.Entries[Node.Entries.Count - 1];
                return head.Start >= first && tail.Start <= last;
            }
        }
    }
}
