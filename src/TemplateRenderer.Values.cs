/*
 * Writes template values into the cells registered for each tag and works out where the next
 * occurrence of a tag lies. Replace takes a tag's occurrence from its SlidingBuffer in TagMap when
 * the index is buffered; otherwise it walks the Fragments sections, skipping whole sections by
 * their occurrence counts. WriteCellValue picks a writer by the value's runtime type. WriteStyles
 * adjusts Cache entries after a null value is written. MergeRanges and CollectCells gather the
 * cells of several tags to build a combined range or a cell group. Several LINQ delegates are
 * cached in fields on first use and reused by later calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;

namespace Templating {
	sealed partial class TemplateRenderer : ELVIVEX.Templater.ITemplater {

		/// <summary>
		/// Returns the index of the tag's next occurrence, or -1 when there is none or the input is
		/// invalid.
		/// </summary>
		public int Replace(string a, int c, object f)
		{
			// A negative occurrence index or a null tag returns -1 before any state changes.
			if (c < 0 || a == null)
				return -1;
			// Counts the occurrences still to skip once the buffered cells are used up; with c = 5
			// and 3 buffered cells, 2 remain to skip in the fragments.
			int remaining = c;
			SlidingBuffer<DocumentPartWriter> buffer;
			if (TagMap.TryGetValue(a, out buffer))
			{
				if (c < buffer.Available())
				{
					DocumentPartWriter cell = buffer.Peek(c);
					// The transformed value, not the raw one, goes to both ReplaceAt and
					// WriteCellValue.
					object value = ApplyTransforms(f, a, cell.Source.Arguments);
					ReplaceAt(Options, a, c, value);
					WriteCellValue(value, cell);
					ResizeList(buffer, c);
					// An empty buffer drops the tag from TagMap, and TotalTags is kept equal to
					// the map's count.
					if (GetListCount(buffer) == 0)
					{
						TagMap.Remove(a);
						TotalTags = TagMap.Count;
						RebuildTags(a, 0);
					}
					// Only extended cells search for a next occurrence, using the value just
					// written into the cell.
					int next = cell.IsExtended ? buffer.FindNext((string)GetCellValue(cell), c, cell) : -1;
					if (next != -1)
						return next;
					// While a fragment still holds the tag, the buffer's count is returned instead
					// of -1, so occurrences still in the fragments stay reachable.
					for (int p = 0; p < Fragments.Length; p++)
					{
						if (Fragments[p].Tags.Contains(a))
							return GetListCount(buffer);
					}
					return next;
				}
				remaining -= GetListCount(buffer);
			}
			for (int r = 0; r < Fragments.Length; r++)
			{
				PackageIndexer.PartSection section = Fragments[r];
				// -1 means the section lacks the tag; when count <= remaining, for example 2 with
				// 2 left, the whole section is skipped, because indexes count from zero.
				int count = section.Writer.GetGroupIndex(a);
				if (count == -1)
					continue;
				if (count <= remaining)
				{
					remaining -= count;
					continue;
				}
				int position = FindPosition(section.Writer, a, remaining, f, c);
				// Converts the section-relative position back to an overall index: c = 5,
				// remaining = 1 and position 3 give 7.
				if (position != -1)
					return position + c - remaining;
				// A miss in this section still returns remaining if a later section contains the
				// tag.
				for (int x = r + 1; x < Fragments.Length; x++)
				{
					if (Fragments[x].Tags.Contains(a))
						return remaining;
				}
				return -1;
			}
			return -1;
		}

		private void WriteCellValue(object a, DocumentPartWriter c)
		{
			// Branch order matters: arrays also implement IList, so the array checks must come
			// before the final IList check.
			a = GetFileName(a);
			if (a == null)
			{
				// A null value empties the cell and then fixes the neighbouring styling ranges.
				c.Dispatch(null);
				WriteStyles(c);
				return;
			}
			XDocument document = a as XDocument;
			if (document != null)
			{
				c.Materialize(document, Source);
				return;
			}
			XElement element = a as XElement;
			if (element != null)
			{
				c.ReplaceContent(new XElement[] { element });
				return;
			}
			IEnumerable<XElement> elements = a as IEnumerable<XElement>;
			if (elements != null)
			{
				SetXmlElements(c, elements.ToArray());
				return;
			}
			ELVIVEX.Templater.ImageInfo image = a as ELVIVEX.Templater.ImageInfo;
			if (image != null)
			{
				SetImageInfo(c, image, Source);
				return;
			}
			DataTable table = a as DataTable;
			if (table != null)
			{
				// If the binder cannot write the table, the cell gets the table's string form.
				if (!Binder.WriteDataTable(new Action<PartBuilder.SegmentEntry, object>(Parser.SetCellStringValue), c, table))
					c.Dispatch(a.ToString());
				return;
			}
			Array array = a as Array;
			if (array != null && array.Rank == 2)
			{
				if (!Binder.WriteArray(new Action<PartBuilder.SegmentEntry, object>(Parser.SetCellStringValue), c, array))
					c.Dispatch(a.ToString());
				return;
			}
			if (array != null && GetArrayRank(array) == 1)
			{
				// A one-dimensional array is written as rows only when its first row has rank 1 or
				// more and no row satisfies matcher.Matches; otherwise its string form is used.
				ArrayRankMatcher matcher = new ArrayRankMatcher();
				object[] items = array.Cast<object>().ToArray();
				if (toArraySelector == null)
					toArraySelector = AsArray;
				Array[] rows = items.Select(toArraySelector).ToArray();
				// Rank and length come from the first row; an empty array or a null first row
				// gives -1, which rejects the jagged write.
				matcher.Rank = rows.Length > 0 && rows[0] != null ? rows[0].Rank : -1;
				matcher.Length = rows.Length > 0 && rows[0] != null ? rows[0].Length : -1;
				if (matcher.Rank >= 1
					&& !rows.Any(matcher.Matches)
					&& Binder.WriteJaggedArray(new Action<PartBuilder.SegmentEntry, object>(Parser.SetCellStringValue), c, rows))
					return;
				c.Dispatch(a.ToString());
				return;
			}
			IList list = a as IList;
			// Only the first item is checked: a non-list, an empty list, or a list whose first
			// item is not itself a list is dispatched unchanged.
			if (list == null || list.Count <= 0 || !(GetListItem(list, 0) is IList))
			{
				c.Dispatch(a);
				return;
			}
			Array[] jagged = PackageHelper.ToRows(list);
			if (jagged != null && Binder.WriteJaggedArray(new Action<PartBuilder.SegmentEntry, object>(Parser.SetCellStringValue), c, jagged))
				return;
			// When ToRows gives null or the jagged write fails, the list's string form is stored.
			SetCellValue(c, a.ToString());
		}

		/// <summary>
		/// Runs only for cells that contain the given segment and have a table node.
		/// </summary>
		private void WriteStyles(DocumentPartWriter a)
		{
			PartInfo info = new PartInfo();
			info.Source = a;
			if (!info.Source.ContainsSegment((string)GetResourceString(14174)))
				return;
			if (info.Source.TableNode == null)
				return;
			RangeReference range = RangeReference.ParseQualified(info.ResolvePart, info.Source.Package, (string)GetLocation(info.Source.TableNode));
			// A range starting in column A has no column before it to compare with, so styling
			// stops here.
			if (range.GetFirstColumn() == 0)
				return;
			XDocument document = (XDocument)GetCellRange(info.Source);
			PartIndex.IndexEntry current = (PartIndex.IndexEntry)RenderDocument(Cache, range, document);
			// The same range is looked up one column to the left, so the cache entries for the
			// current and previous columns can be merged, extended or created.
			range = range.ShiftColumns(-1);
			PartIndex.IndexEntry previous = (PartIndex.IndexEntry)RenderDocument(Cache, range, document);
			// Only the left entry exists, so it is resized by (0, 1) and finished. Only the
			// current entry exists, so it is moved by -1 first. When both exist, nothing changes.
			if (previous != null && current == null)
			{
				SetSize(previous.Region, 0, 1);
				FinishBlock(previous);
			}
			else if (current != null && previous == null)
			{
				SetWidth(current.Region, -1);
				SetSize(current.Region, 0, 1);
				FinishBlock(current);
			}
			else if (current == null && previous == null)
			{
				// range is already the shifted copy here, so the new entry starts one column to
				// the left.
				range.ResizeBy(0, 1);
				Cache.AddEntry(range, document);
			}
		}

		/// <summary>
		/// True if any cell has either segment or an attribute binding as its element; an empty
		/// list gives false.
		/// </summary>
		private static bool HasAttributedCell(List<DocumentPartWriter> a)
		{
			foreach (DocumentPartWriter c in a)
			{
				if (c.ContainsSegment(StringTable.Get(4544))
					|| c.ContainsSegment(StringTable.Get(15200))
					|| c.Element is ValueBinding<XAttribute>)
					return true;
			}
			return false;
		}

		/// <summary>
		/// True if any cell contains the segment; an empty list gives false.
		/// </summary>
		private static bool HasMarkedCell(List<DocumentPartWriter> a)
		{
			foreach (DocumentPartWriter c in a)
			{
				if (c.ContainsSegment(StringTable.Get(46646)))
					return true;
			}
			return false;
		}

		public PackagePart ResolvePart(string a)
		{
			// A quoted name such as 'Sheet 1' is unquoted and resolved by target; a lone quote
			// character is too short to be stripped.
			if (a.Length > 1 && GetCharAt(a, 0) == '\'' && a[GetTextLength(a) - 1] == '\'')
				return Source.Indexer.GetPartByTarget((string)GetSubstring(a, 1, a.Length - 2));
			return (PackagePart)GetFieldValue(Source.Indexer, a);
		}

		public RangeReference FindRange(string a)
		{
			// Uses the tag's first cell; no cell or no table node gives null.
			DocumentPartWriter c = TagHelper.TakeFirst<DocumentPartWriter>(TagMap, a, false);
			if (c == null || c.TableNode == null)
				return null;
			return RangeReference.ParseQualified(Source.Indexer.GetPartByTarget, c.Package, (string)GetLocation(c.TableNode));
		}

		public RangeReference MergeRanges(IEnumerable<string> a)
		{
			RelationshipFilter filter = new RelationshipFilter();
			// TakeTags fills Sections with the tags' cells; on failure no range is built.
			if (!TagHelper.TakeTags<DocumentPartWriter>(a, TagMap, false, Sections))
				return null;
			filter.Parts = Sections;
			// The range's package comes from the first cell, even if that cell has no table node.
			PackagePart part = filter.Parts[0].Package;
			filter.Keys = new List<PartBuilder.SegmentEntry>(filter.Parts.Count);
			foreach (DocumentPartWriter f in filter.Parts)
			{
				if (f.TableNode != null)
					filter.Keys.Add(f.TableNode);
			}
			if (filter.Keys.Count == 0)
				return null;
			if (firstColumnKey == null)
				firstColumnKey = GetColumnKey;
			// The bounding box is the smallest and largest column and row over every cell that has
			// a table node.
			int startColumn = filter.Keys.Min(firstColumnKey);
			if (lastColumnKey == null)
				lastColumnKey = GetColumnValue;
			int endColumn = filter.Keys.Max(lastColumnKey);
			if (firstRowKey == null)
				firstRowKey = GetRowKey;
			int startRow = filter.Keys.Min(firstRowKey);
			if (lastRowKey == null)
				lastRowKey = GetRowValue;
			int endRow = filter.Keys.Max(lastRowKey);
			filter.Target = new RangeReference(part, RangeReference.ColumnNameAt(startColumn), startRow, RangeReference.ColumnNameAt(endColumn), endRow);
			// When no cell passes filter.Matches, the columns come from the first cell's relations
			// and only the merged rows are kept.
			if (!filter.Parts.Exists(filter.Matches))
			{
				PartLinkSet links = filter.Parts[0].TableNode.Part;
				return new RangeReference(part, links.Relations.GetStartCell(), startRow, links.Relations.GetEndCell(), endRow);
			}
			if (isTemplateCell == null)
				isTemplateCell = HasCellRange;
			IEnumerable<DocumentPartWriter> templateCells = filter.Parts.Where(isTemplateCell);
			if (pairSelector == null)
				pairSelector = PairWithRange;
			IEnumerable<CellDependency<DocumentPartWriter, RangeReference>> candidates = templateCells
				.SelectMany(new Func<DocumentPartWriter, IEnumerable<RangeReference>>(filter.SelectTargets), pairSelector)
				.Where(filter.AllKeysMatch);
			if (pairOrderKey == null)
				pairOrderKey = RangeArea;
			// Candidates are sorted by RangeArea ascending and the first is taken; with no
			// candidates, best is null.
			IOrderedEnumerable<CellDependency<DocumentPartWriter, RangeReference>> ordered = candidates.OrderBy(pairOrderKey);
			if (pairValue == null)
				pairValue = RangeOf;
			RangeReference best = ordered.Select(pairValue).FirstOrDefault();
			return BuildGroupTemplate(filter.Parts, filter.Target, filter.Parts.Count, best, new List<XmlFragment>());
		}

		/// <summary>
		/// Adds to c the cells of the tags in a that belong with the given cells, and reports
		/// whether positions changed.
		/// </summary>
		private bool CollectCells(IEnumerable<string> a, List<DocumentPartWriter> c, int f)
		{
			if (isUnresolved == null)
				isUnresolved = HasDisplayText;
			// If any cell already has display text, nothing is collected.
			if (c.Any(isUnresolved))
				return false;
			bool changed = false;
			if (countPredicate == null)
				countPredicate = HasDirtyValue;
			int dirty = c.Count(countPredicate);
			// All dirty: each buffer is scanned after occurrence f, stopping at the first cell
			// that is extended or not on the default path. Mixed dirty states add nothing.
			if (dirty == c.Count)
			{
				foreach (string tag in a)
				{
					SlidingBuffer<DocumentPartWriter> buffer;
					if (!TagMap.TryGetValue(tag, out buffer))
						continue;
					DocumentPartWriter first = buffer.Peek(f);
					// A cell without a table node compares against position 0.
					int position = first.TableNode != null ? first.TableNode.GetPosition() : 0;
					for (int count = buffer.Available(), k = f + 1; k < count; k++)
					{
						DocumentPartWriter next = buffer.Peek(k);
						if (!next.IsDefaultPath || next.IsExtended)
							break;
						bool differs;
						if (!changed
							&& next.Package == first.Package
							&& (next.TableNode != null || first.TableNode != null)
							&& ReferenceEquals(next.Table(), first.Table()))
							differs = next.TableNode != null && next.TableNode.Part != null
								? next.TableNode.GetPosition() != position
								: false;
						else
							differs = true;
						// changed latches: once true, the !changed test fails and every later cell
						// counts as differing.
						changed = differs;
						c.Add(next);
					}
				}
			}
			else if (dirty == 0)
			{
				HashSet<string> labels = new HashSet<string>();
				string lastLabel = null;
				foreach (DocumentPartWriter cell in c)
				{
					if (cell.IsExtended)
					{
						labels.Add(cell.Label);
						lastLabel = cell.Label;
					}
				}
				bool none = labels.Count == 0;
				bool many = labels.Count > 1;
				foreach (string tag in a)
				{
					SlidingBuffer<DocumentPartWriter> buffer;
					if (!TagMap.TryGetValue(tag, out buffer))
						continue;
					int count = buffer.Available();
					DocumentPartWriter current = buffer.Current();
					// Non-extended items match by their last segment; an empty segment list
					// compares as null.
					string lastSegment = current.Segments.Length > 0 ? current.Segments[current.Segments.Length - 1] : null;
					for (int k = 1; k < count; k++)
					{
						DocumentPartWriter item = buffer.Peek(k);
						bool extended = item.IsExtended;
						// Extended items match the last label, or any collected label when there
						// are several; a mismatch stops the scan only if no labels were found.
						if (extended && (lastLabel == item.Label || many && labels.Contains(item.Label))
							|| !extended && lastSegment == (item.Segments.Length > 0 ? item.Segments[item.Segments.Length - 1] : null))
							c.Add(item);
						else if (none)
							break;
					}
				}
			}
			return changed;
		}
	}
}
