/*
 * Builds the groups of rendered parts for one template layer, plus the writer groups inside a
 * part. ProcessLayer commits pending bindings and takes an index window over the source's part
 * indexes. At layer 0 it tags the in-range documents when out-of-range parts have external
 * relationships; at higher layers it generates parts from layer minus one and hands them to the
 * binder. BuildRangeResult, CollectDependencies and BuildLayerResult each derive a range from a
 * list of writers and pass writers, range and related cells to Binder, which builds the group's
 * sheets or chunks.
 */
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;

namespace Templating
{
    internal sealed partial class TemplateRenderer : ELVIVEX.Templater.ITemplater
    {
        void ProcessLayer(int layer, HashSet<string> names, HashSet<PackagePart> visited)
        {
            var context = new LayoutContext();
            context.PartSet = visited;
            context.Renderer = this;
            // Pending bindings are committed before the part indexes are read for the window
            // bounds below.
            Binder.CommitAll();
            // The two bounds use different filters and selectors, so the minimum and maximum can
            // come from different subsets of the part indexes.
            context.MinIndex = Source.PartIndexes.Where(context.ContainsPart).Min(GetPartIndex);
            context.MaxIndex = Source.PartIndexes.Where(context.IsTracked).Max(GetPartIndexOrder);
            // This list is in rank order, and both branches below use it.
            var documents = Source.PartIndexes
                .Where(context.IsInRange)
                .OrderBy(GetPartIndexRank)
                .Select(FindEntryForPart)
                .ToList();
            if (layer == 0)
            {
                // Any stops at the first match, so the chain keeps only the out-of-range parts
                // that have an entry and an external relationship.
                var hasExternal = Source.PartIndexes
                    .Where(context.IsOutOfRange)
                    .Select(PairPartWithEntry)
                    .Where(HasEntry)
                    .Select(PairWithXml)
                    .Select(PairWithRelationshipId)
                    .Where(IsExternalRelationship)
                    .Select(GetRelationshipAttribute)
                    .Any();
                if (hasExternal)
                {
                    foreach (var document in documents)
                    {
                        var element = Source.Indexer.GetElementForUri(document.Part.Uri);
                        element.SetAttributeValue(StringTable.jbq(18410), StringTable.jbq(46684));
                    }
                }
            }
            else
            {
                // Only the layer directly below feeds this layer's parts.
                var outputs = Source.GenerateParts(layer - 1, documents, Binder.GetPartNames);
                var templates = ToTemplateParts(outputs.Select(GetPartOfItem)).ToList();
                Parts.AddRange(templates);
                Cache.LoadDocuments(templates);
                Binder.Populate(templates,
                    outputs.SelectMany(GetItemBlocks).Select(GetBlockPart).ToList(),
                    outputs.SelectMany(GetSharedParts).ToList(),
                    outputs.SelectMany(GetImageParts).ToList(),
                    outputs.SelectMany(GetFontParts).ToList(),
                    outputs.SelectMany(GetStyleParts).ToList(),
                    outputs.SelectMany(GetThemeParts).ToList(),
                    outputs.SelectMany(GetMediaParts).ToList());
                // Names are passed as a filter only when TagMap has more entries than names: with
                // 5 tags and 3 names the names are used, and with 3 tags and 3 names null is
                // passed.
                FilterParts(templates, TagMap.Count > names.Count ? names : null, true);
            }
        }
        PartGroup BuildRangeResult(int index, PackagePart part, List<DocumentPartWriter> writers, int firstColumn, int lastColumn, int firstRow, int lastRow)
        {
            var bounds = new RangeBounds();
            bounds.MinValue = firstColumn;
            bounds.MaxValue = lastColumn;
            // An empty writer list makes the list indexer throw, and a first writer with no table
            // node throws the argument error below.
            var node = writers[0].TableNode;
            if (node == null)
            {
                throw new System.ArgumentException(StringTable.jbq(46708));
            }
            var firstName = RangeReference.ColumnNameAt(bounds.MinValue);
            var lastName = RangeReference.ColumnNameAt(bounds.MaxValue);
            // The reference text is first column name plus first row, a fixed separator, then last
            // column name plus last row.
            var range = RangeReference.Parse(part, firstName + firstRow + StringTable.jbq(32) + lastName + lastRow);
            var owner = node.GetOwnerNode().Owner;
            // If any writer falls inside the column bounds, the range is rebuilt to end at the
            // owner's last node position and starts with a different fixed token instead of the
            // first row.
            if (writers.Any(bounds.IsInRange))
            {
                var last = owner.GetLastNode();
                range = RangeReference.Parse(part, firstName + StringTable.jbq(14048) + lastName + last.Position);
            }
            return new PartGroup(part, Binder.SplitIntoSheets(writers, owner, range, index));
        }
        void CollectDependencies(int index, List<DocumentPartWriter> writers, PackagePart part, List<PartGroup> groups, RangeReference range, int offset, RangeReference target)
        {
            var filter = new ChainedRelationFilter();
            filter.Target = target;
            // BuildGroupTemplate fills this list, and after the loop below it keeps only the
            // fragments not reached by a relation.
            var fragments = new List<XmlFragment>(2);
            filter.Source = BuildGroupTemplate(writers, range, offset, filter.Target, fragments);
            var resolved = writers
                .Where(HasTableBody)
                .SelectMany(filter.SelectRelations, KeepCell)
                .Distinct()
                .ToArray();
            foreach (var fragment in resolved)
            {
                // Distinct above means each resolved fragment is removed at most once, and Remove
                // drops only its first occurrence.
                fragments.Remove(fragment);
            }
            // At index 1 no group is added, but the writers still get a resolver.
            if (index != 1)
            {
                var chunks = Binder.BuildChunks(writers, index, filter.Source, null, fragments.ToArray(), resolved);
                groups.Add(new PartGroup(part, chunks));
            }
            foreach (var writer in writers)
            {
                // Writers that already have a resolver keep it; only null resolvers take the new
                // template.
                writer.Resolver = writer.Resolver ?? filter.Source;
            }
        }
        PartGroup BuildLayerResult(int index, List<DocumentPartWriter> writers, PackagePart part, int firstRow, int lastRow)
        {
            var filter = new OwnerRelationFilter();
            filter.Target = writers[0].TableNode.Part;
            // The range spans the target part's start and end relation cells across the given
            // rows.
            var range = new RangeReference(part, filter.Target.Relations.GetStartCell(), firstRow, filter.Target.Relations.GetEndCell(), lastRow);
            // Owned holds the distinct cells of items that the target part owns; related holds the
            // distinct cells reached through the target's relations.
            var owned = writers
                .Where(HasCellItems)
                .SelectMany(GetCellItems, PairWithCell)
                .Where(filter.IsOwnedBy)
                .Select(GetPairedCell)
                .Distinct()
                .ToArray();
            var related = writers
                .Where(HasCellList)
                .SelectMany(filter.SelectRelations, KeepCellItem)
                .Distinct()
                .ToArray();
            var chunks = Binder.BuildChunks(writers, index, range, filter.Target, owned, related);
            return new PartGroup(part, chunks);
        }
    }
}
