/*
 * Resizes repeated tag groups in a templated package, clones the template into several renderers
 * and writes the finished document. Resize checks the requested positions against this renderer's
 * own TagMap bindings and the Fragments that follow them. Positions owned by a fragment are
 * rebased and handed to that fragment's writer. Local positions fill Sections, which are then
 * turned into PartGroup lists for ApplyTagValues or passed to ProcessLayer. Clone cuts the
 * generated parts into one slice per copy, and Generate runs RunTemplating before disposing the
 * parser.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using ELVIVEX.Templater;

namespace Templating
{
	sealed partial class TemplateRenderer : ITemplater
	{
		/// <summary>
		/// Returns false for null positions, a negative size or an empty sequence, and throws when
		/// positions are duplicated, out of range or owned by more than one renderer or fragment.
		/// </summary>
		public bool Resize(IEnumerable<TagPosition> positions, int newSize)
		{
			if (positions == null || newSize < 0)
				return false;

			// A size of one leaves the groups unchanged, so this returns true before any position
			// is checked, even an invalid one.
			if (newSize == 1)
				return true;

			CancelToken.ThrowIfCancellationRequested();

			// Sections is refilled with the local bindings named by the positions and later serves
			// as the contexts list.
			Sections.Clear();

			var groupedPositions = new Dictionary<string, List<int>>();

			object ownerPresentation = null;
			foreach (var position in positions)
			{
				SlidingBuffer<DocumentPartWriter> bindings;
				TagMap.TryGetValue(position.Tag, out bindings);

				// Positions past the local bindings index the fragments by running totals: with 3
				// local bindings and fragments of 2 and 4 groups, position 4 reaches i=5 and picks
				// the first fragment, position 8 reaches i=9 and picks the second, and position 9
				// throws and reports 8 as the last valid index.
				if (bindings == null || position.Position >= bindings.Available())
				{
					int i = bindings != null ? bindings.Available() : 0;
					foreach (var contents in Fragments)
					{
						i += contents.Writer.GetGroupIndex(position.Tag);
						if (position.Position < i)
						{
							if (ownerPresentation != null && ownerPresentation != (object)contents)
							{
								throw new ArgumentException(StringTable.jbq(46824));
							}

							ownerPresentation = contents;
							break;
						}
					}
					if (position.Position >= i)
						throw new ArgumentException(StringTable.jbq(130) + position.Position + StringTable.jbq(190) + (i - 1));
				}
				else
				{
					if (ownerPresentation != null && ownerPresentation != (object)this)
						throw new ArgumentException(StringTable.jbq(47092));

					ownerPresentation = this;
					Sections.Add(bindings.Peek(position.Position));
				}

				List<int> list;
				if (!groupedPositions.TryGetValue(position.Tag, out list))
					groupedPositions[position.Tag] = list = new List<int>(2);

				// Each tag/position pair may appear only once.
				if (list.Contains(position.Position))
					throw new ArgumentException(StringTable.jbq(216) + position.Tag + StringTable.jbq(280) + position.Position);

				list.Add(position.Position);
			}

			// Every loop pass adds to the dictionary, so this is reached only when positions is
			// empty.
			if (groupedPositions.Count == 0)
				return false;

			// Options are resized only once every position is known to be valid.
			Options.Resize(positions, newSize);

			// A fragment owner gets positions relative to itself: with 3 local bindings and a
			// first fragment of 2 groups, position 6 in the second fragment has correction 5 and
			// becomes 1.
			var foreignPresentation = ownerPresentation as PackageIndexer.PartSection;
			bool done;
			if (foreignPresentation != null)
			{
				var newPositions = new List<TagPosition>(positions.Count());
				foreach (var pair in groupedPositions)
				{
					var tag = pair.Key;
					var tagPositions = pair.Value;

					SlidingBuffer<DocumentPartWriter> range;

					TagMap.TryGetValue(tag, out range);

					int correction = range != null ? range.Available() : 0;
					foreach (var presentation in Fragments)
					{
						if ((object)presentation == (object)foreignPresentation)
							break;

						correction += presentation.Writer.GetGroupIndex(tag);
					}

					foreach (var pos in tagPositions)
					{
						newPositions.Add(new TagPosition(tag, pos - correction));
					}
				}

				positions = newPositions;
			}

			// Local deletion sorts each tag's positions and discards them from highest to lowest,
			// so that removing one index does not shift those still to be removed, then drops tags
			// left with no bindings.
			if (newSize == 0 && foreignPresentation == null)
			{
				foreach (var pair in groupedPositions)
				{
					var tag = pair.Key;
					var tagPositions = pair.Value;

					tagPositions.Sort();

					var range = TagMap[tag];
					for (int i = tagPositions.Count - 1; i >= 0; --i)
						range.DiscardRange(tagPositions[i]);

					if (range.Available() == 0)
						TagMap.Remove(tag);

					RebuildTags(tag, 0);
				}
			}

			if (foreignPresentation != null)
			{
				// The fragment's writer does the resize, and after a successful deletion this
				// renderer rebuilds its tag numbering for the affected tags.
				done = foreignPresentation.Writer.Resize(positions, newSize);
				if (done && newSize == 0)
				{
					foreach (var tag in groupedPositions.Keys)
					{
						RebuildTags(tag, 0);
					}
				}
				return done;
			}

			var contexts = Sections;
			// Position checks run only when groups grow.
			if (newSize > 1)
				TagHelper.CheckPositions<DocumentPartWriter>(MaxDepth, contexts);

			HashSet<PackagePart> relationships = PackageHelper.ToDistinctSet<DocumentPartWriter, PackagePart>(contexts, GetCellPart);
			HashSet<PartLinkSet> tables = PackageHelper.ToDistinctSet<DocumentPartWriter, PartLinkSet>(contexts, GetCellTable);

			bool marked = HasMarkedCell(contexts);
			bool attributed = HasAttributedCell(contexts);

			// One part is used when no cell is attributed, all sections sit in a single package
			// part, and there is at most one table unless a cell is marked.
			bool singlePart = !attributed && relationships.Count == 1 && (tables.Count <= 1 || marked);

			var part = relationships.FirstOrDefault();

			var texts = new HashSet<string>();
			foreach (var context in contexts)
			{
				texts.Add(context.Source.Extra);
			}

			var pairs = contexts.Select(c => PairCellPart(c))
				.Where(p => HasPairedCellAlt(p))
				.ToList();

			// Marked cells give one range bounded by the smallest and largest paired columns and
			// rows.
			if (singlePart && marked)
			{
				var behaviors = new List<PartGroup>(1);

				var firstColumn = pairs.Min(p => GetPairedColumnSecond(p));
				var lastColumn = pairs.Max(p => GetPairedColumnThird(p));

				var firstRow = pairs.Min(p => GetPairedRowSecond(p));
				var lastRow = pairs.Max(p => GetPairedRowThird(p));

				behaviors.Add(BuildRangeResult(newSize, part, contexts, firstColumn, lastColumn, firstRow, lastRow));

				ApplyTagValues(behaviors, texts, newSize, false);
			}
			else if (singlePart && pairs.Count == contexts.Count)
			{
				var behaviors = new List<PartGroup>(1);

				// When every cell has a formula, columns come from the table's start and end cells
				// and rows from the smallest and largest cell rows.
				if (contexts.TrueForAll(HasCellFormula))
				{
					var table = contexts[0].TableNode.Part;
					var firstIndex = contexts.Min(c => GetCellRowAlt(c));
					var lastIndex = contexts.Max(c => GetCellRowOther(c));

					var range = new RangeReference(table.TargetPart, table.Relations.GetStartCell(), firstIndex, table.Relations.GetEndCell(), lastIndex);

					var chunks = Binder.BuildChunks(contexts, newSize, range, table, DefaultParts, DefaultParts);
					behaviors.Add(new PartGroup(part, chunks));
				}
				else
				{
					var state = new GroupState();

					var firstColumn = pairs.Min(p => GetPairedColumnFourth(p));
					var lastColumn = pairs.Max(p => GetPairedColumnFifth(p));
					var firstRow = pairs.Min(p => GetPairedRowFourth(p));
					var lastRow = pairs.Max(p => GetPairedRowFifth(p));

					state.Target = new RangeReference(part, RangeReference.ColumnNameAt(firstColumn), firstRow, RangeReference.ColumnNameAt(lastColumn), lastRow);

					if (!contexts.Exists(state.IsNotLinked))
					{
						behaviors.Add(BuildLayerResult(newSize, contexts, part, firstRow, lastRow));
					}
					else
					{
						// With several parts the key count is the number of distinct table texts;
						// with one part it is the number of distinct Extra values.
						int keyCount;
						if (relationships.Count != 1)
							keyCount = contexts.Select(c => GetTableText(c)).Distinct().Count();
						else
							keyCount = texts.Count;

						// Picks the smallest table fragment whose seen keys match keyCount, either
						// unlinked with exactly keyCount keys or with one extra named key, and
						// that holds every paired cell; a 3×4 target (area 12) wins over a 4×5 one
						// (area 20).
						RangeReference bounds = null;
						int smallestArea = int.MaxValue;
						foreach (var context in contexts)
						{
							if (context.TableNode == null || context.TableNode.Tables == null)
								continue;

							var search = new OccurrenceSearch();
							search.Source = state;
							var fragments = context.TableNode.Tables;
							for (int i = 0; i < fragments.Length; i++)
							{
								search.Item = fragments[i];
								int seen = search.Item.SeenKeys.Count;
								if ((!search.Item.IsLinked && seen == keyCount)
									|| (seen - 1 == keyCount && search.Item.SeenKeys.Contains(StringTable.jbq(46808))))
								{
									if (pairs.TrueForAll(search.MatchesCell))
									{
										int area = search.Item.Target.ColumnSpan() * search.Item.Target.RowCount();
										if (area < smallestArea)
										{
											smallestArea = area;
											bounds = search.Item.Target;
										}
									}
								}
							}
						}

						CollectDependencies(newSize, contexts, part, behaviors, state.Target, keyCount, bounds);
					}
				}

				ApplyTagValues(behaviors, texts, newSize, false);
			}
			else
			{
				ProcessLayer(newSize, texts, relationships);
			}

			return true;
		}

		/// <summary>
		/// Gathers the frame and the overlapping table targets into Images and returns the shifted
		/// bounds when given, otherwise their union. Tables are added to behaviorList once each,
		/// but their targets count towards the union only when their key count is at most
		/// spaceCount.
		/// </summary>
		private RangeReference BuildGroupTemplate(List<DocumentPartWriter> contexts, RangeReference newFrame, int spaceCount, RangeReference bounds, List<XmlFragment> behaviorList)
		{
			if (bounds != null)
				newFrame = bounds.ShiftRows(0);

			SeenParts.Clear();
			SeenFonts.Clear();
			Images.Clear();
			Images.Add(newFrame);

			foreach (var context in contexts)
			{
				if (context.TableNode == null)
					continue;

				if (context.TableNode.Tables != null)
				{
					foreach (var behavior in context.TableNode.Tables)
					{
						// The bounds table itself is matched by reference and skipped.
						if (!ReferenceEquals(behavior.Target, bounds) &&
							behavior.Target.IsAfter(newFrame) && !behavior.Target.IsBefore(newFrame) && !newFrame.IsBefore(behavior.Target) &&
							SeenFonts.Add(behavior))
						{
							behaviorList.Add(behavior);

							if (behavior.SeenKeys.Count <= spaceCount)
							{
								Images.Add(behavior.Target);
							}
						}
					}
				}
				// Each table part's relations range is added once.
				if (context.TableNode.Part != null && SeenParts.Add(context.TableNode.Part))
				{
					Images.Add(context.TableNode.Part.Relations);
				}
			}

			Binder.CollectXmlRanges(contexts[0].GetDocument(), newFrame, Images);

			if (bounds != null || Images.Count <= 0)
				return newFrame;

			return RangeReference.Union(Images, false, true);
		}

		/// <summary>
		/// A size of zero removes every binding that lies in the groups' blocks. Otherwise each
		/// block index j gets a new suffix from Limit and is written into the j-th block of every
		/// group, so every group needs at least as many blocks as the first.
		/// </summary>
		private void ApplyTagValues(List<PartGroup> behaviors, HashSet<string> cultureIdPairs, int spaceCount, bool needsExtense)
		{
			if (spaceCount == 0)
			{
				var filter = new ElementFilter();
				filter.Members = new HashSet<PartBuilder.SegmentEntry>(
					behaviors.SelectMany(g => GetGroupBlocks(g))
						.SelectMany(chunk => GetBlockItems(chunk)));

				// Only the counts are compared to decide whether TagList must be rebuilt from
				// TagMap's keys.
				if (TagList.Count != TagMap.Count)
				{
					TagList.Clear();
					TagList.AddRange(TagMap.Keys);

					TagNames = TagList.ToArray();
				}

				// Looping over TagList, not TagMap, lets tags be removed from TagMap inside the
				// loop.
				foreach (var tag in TagList)
				{
					var range = TagMap[tag];
					var affectedBindings = range.Remaining().Where(t => filter.IsMember(t)).ToList();

					if (affectedBindings.Count <= 0)
						continue;

					foreach (var t in affectedBindings)
					{
						range.Remove(t);
					}

					if (range.Available() == 0)
						TagMap.Remove(tag);
				}
			}
			else
			{
				var blocks = behaviors[0].Blocks;
				int writes = 0;
				for (int j = 0; j < blocks.Length; j++)
				{
					Limit++;
					var str = Limit.ToString();

					var nameOf = PackageHelper.ToIndexedNames(str, j, needsExtense);

					foreach (var behavior in behaviors)
					{
						// Cancellation is checked once every 1024 part writes.
						if (++writes == 1024)
						{
							CancelToken.ThrowIfCancellationRequested();
							writes = 0;
						}

						ProcessPart(behavior.Part, cultureIdPairs, nameOf, behavior.Blocks[j]);
					}
				}
			}
		}

		/// <summary>
		/// Clone pattern prototype to count instances.
		/// </summary>
		/// <param name="count">Count of instances</param>
		/// <returns>A collection of clones.</returns>
		public IEnumerable<ITemplater> Clone(int count)
		{
			// Pending binder changes are committed first so the generated copies include them.
			Binder.CommitAll();

			var result = new List<ITemplater>();

			int slidesCount = Parts.Count;
			var slideAssets = Source.PartIndexes.OrderBy(pair => GetPartIndexAlt(pair))
				.Select(pair => FindEntryForPartAlt(pair)).ToList();

			var outputs = Source.GenerateParts(count, slideAssets, Binder.GetPartNames);
			var settings = Options.Clone(count).ToList();

			for (int i = 0; i < count; i++)
			{
				// Outputs come in order, one slice per copy: with 3 parts and count 2, copy 0
				// takes outputs 0–2 and copy 1 takes 3–5.
				var contextsList = outputs.Skip(i * slidesCount).Take(slidesCount).ToList();

				var sheets = contextsList.Select(o => GetPackagePart(o)).ToList();
				var blockParts = contextsList.SelectMany(o => GetPackageBlocks(o)).Select(block => GetPackageBlockPart(block));
				var sharedParts = contextsList.SelectMany(o => GetPackageSharedParts(o));
				var imageParts = contextsList.SelectMany(o => GetPackageImageParts(o));
				var fontParts = contextsList.SelectMany(o => GetPackageFontParts(o));
				var styleParts = contextsList.SelectMany(o => GetPackageStyleParts(o));
				var themeParts = contextsList.SelectMany(o => GetPackageThemeParts(o));
				var mediaParts = contextsList.SelectMany(o => GetPackageMediaParts(o));

				var clone = new TemplateRenderer(this,
					sheets,
					blockParts,
					sharedParts,
					imageParts,
					fontParts,
					styleParts,
					themeParts,
					mediaParts,
					settings[i]);
				// Recording the copy in Children lets RunTemplating set its flag later.
				Children.Add(clone);
				result.Add(clone);
			}

			return result;
		}

		/// <summary>
		/// Closes the cache, flags children, commits every binding and, when disposing, clears
		/// leftover cell values. Only after that are the indexer's sheets and rows cleared, the
		/// binder flushed and the parts emptied.
		/// </summary>
		private void RunTemplating(bool dispose)
		{
			CloseDocument(Cache);

			foreach (var child in Children)
			{
				SetFlag(child, dispose);
			}

			foreach (var binding in Bindings)
			{
				CommitChanges(binding);
			}

			if (dispose)
			{
				DocumentPartWriter cell;
				// Each pass takes one binding for the looked-up tag, and the loop ends when
				// TakeFirst returns null.
				while ((cell = TagHelper.TakeFirst<DocumentPartWriter>(TagMap, (string)GetResourceString(46808), true)) != null)
				{
					if (cell.TableNode != null)
						Parser.RemoveCellValue(cell.TableNode, (string)GetCellName(cell));
				}
			}

			ClearSheet(Source.Indexer);
			ClearRows(Source.Indexer);
			FlushBlock(Binder);
			ClearEntries(Parts);
		}

		public void Generate(string path)
		{
			GenerateToPath(path, true);
		}

		internal void GenerateToPath(string path, bool dispose)
		{
			// Templating runs before Parser is disposed because RunTemplating still removes cell
			// values through it.
			RunTemplating(dispose);
			Parser.Dispose();
			Source.ApplyOptionalId(path);
		}

		private static PartDocument WrapPart(PackagePart part)
		{
			return new PartDocument(part);
		}

		/// <summary>
		/// Returns null when the value is not an array.
		/// </summary>
		private static Array AsArray(object value)
		{
			return value as Array;
		}
	}
}
