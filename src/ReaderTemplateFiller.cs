/*
 * Fills template tags from an IDataReader by matching result-set columns to tags, reading rows in
 * batches and rendering each cell through the binder. Bind asks MatchTags which columns have a tag
 * equal to the prefixed column name or nested beneath it. It then resizes the template to each
 * batch's row count and renders every buffered cell. Tags under a non-empty prefix that match no
 * column are reported to the unprocessed handler once per row. With an empty prefix, each further
 * result set of the reader is processed the same way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ELVIVEX.Templater;

namespace Templating
{
    sealed class ReaderTemplateFiller : IRenderRule<IDataReader>, IRowFiller
    {
        readonly TemplateBinder binder;
        private readonly UnprocessedHandler unprocessedHandler;
        /// <summary>
        /// Maximum number of rows read before rendering, and also the cap on how many row arrays
        /// are kept for reuse.
        /// </summary>
        readonly int fetchBufferSize;
        readonly char separator;

        public ReaderTemplateFiller(
            TemplateBinder binder,
            UnprocessedHandler unprocessedHandler,
            int fetchBufferSize)
        {
            separator = binder.NestedSeparator;
            this.binder = binder;
            this.unprocessedHandler = unprocessedHandler;
            this.fetchBufferSize = fetchBufferSize;
        }

        /// <summary>
        /// A column is kept when some tag starting with the prefix is exactly prefix plus column
        /// name, or continues it with the separator. With prefix "o." and separator '.', column
        /// "Id" matches tags "o.Id" and "o.Id.x" but not "o.Ident". The result holds unprefixed
        /// names in schema-table order.
        /// </summary>
        public static List<string> MatchTags(string prefix, DataTable schemaTable, ITemplater templater, char separator)
        {
            List<string> applicableTags = templater.Tags
                .Where(it => it.StartsWith(prefix, StringComparison.Ordinal))
                .ToList();
            IEnumerable<PrefixedEntry<RowKey<DataRow, string>, string>> matchingColumnNames = schemaTable.Select()
                .Select(column => new RowKey<DataRow, string>(column, column[SchemaTableColumn.ColumnName].ToString()))
                .Select(column => new PrefixedEntry<RowKey<DataRow, string>, string>(column, prefix + column.columnName));
            IEnumerable<IndexedTag<PrefixedEntry<RowKey<DataRow, string>, string>, int>> withMatchCount = matchingColumnNames
                .Select(column => new IndexedTag<PrefixedEntry<RowKey<DataRow, string>, string>, int>(column, column.prefixedName.Length))
                .Where(column => applicableTags.Any(it => it == column.GetEntry().prefixedName ||
                    (
                        it.Length > column.prefixedLength &&
                        it[column.prefixedLength] == separator &&
                        it.StartsWith(column.GetEntry().prefixedName, StringComparison.Ordinal))));
            return withMatchCount.Select(it => it.GetEntry().GetKey().columnName).ToList();
        }

        /// <summary>
        /// Returns true if any processed result set had at least one matching column; hasMetadata,
        /// when it has a value, replaces the per-column nested-marker check.
        /// </summary>
        public bool Bind(string prefix, ExpansionRunner expandable, IDataReader entityToProcess, bool? hasMetadata)
        {
            bool result = false;
            var templater = expandable.templater;
            if (entityToProcess == null) return false;
            string[] columnsToProcess;
            do
            {
                columnsToProcess = MatchTags(prefix, entityToProcess.GetSchemaTable(), templater, separator).ToArray();
                // Inside a do-while, continue jumps to the loop condition, so an unmatched result
                // set is skipped and, with an empty prefix, the next one is tried.
                if (columnsToProcess.Length == 0) continue;
                result = true;
                var prefixedColNames = prefix.Length != 0 ? columnsToProcess.Select(it => prefix + it).ToArray() : columnsToProcess;
                var colNamesPassed = DataRowFiller.CollectMatchingTags(prefixedColNames, expandable.templater, separator);
                expandable.context.Table(entityToProcess);
                // When either row-count metadata tag is present, the template is not resized per
                // batch and the collected tags are cleared after all rows.
                bool exactMatch = TemplaterHelper.HasMetadata(expandable.templater, colNamesPassed, DbConstants.RowsAffected) ||
                    TemplaterHelper.HasMetadata(expandable.templater, colNamesPassed, DbConstants.AndMore);
                bool[] exactMatches = prefixedColNames.Select(it => hasMetadata.HasValue ? hasMetadata.GetValueOrDefault() : TemplateBinder.HasNestedMarker(expandable.templater, it)).ToArray();
                // True for a column when some collected tag nests under it via the separator; such
                // cells go through context rendering instead of plain value rendering.
                bool[] isSingleRelevantTag = prefixedColNames.Select(it => colNamesPassed.Any(tag =>
                    tag.StartsWith(it, StringComparison.Ordinal) &&
                    tag.Length > it.Length &&
                    tag[it.Length] == separator)).ToArray();
                List<string> prefixedUnprocessedTags = null;
                if (prefix.Length > 0)
                {
                    var prefixedTags = expandable.templater.Tags.Where(it => it.StartsWith(prefix) && it.Length > prefix.Length).ToList();
                    // Equal counts are treated as no leftovers; otherwise leftovers are the
                    // prefixed tags not among the collected ones.
                    prefixedUnprocessedTags = prefixedTags.Count == colNamesPassed.Count ? null :
                        prefixedTags.Except(colNamesPassed).ToList();
                }
                var hasLeftovers = prefixedUnprocessedTags != null && prefixedUnprocessedTags.Count > 0;
                int numCols = columnsToProcess.Length;
                // Once fetchBufferSize arrays exist they are reused, so each later batch
                // overwrites slots starting at index 0.
                var stashedBunches = new List<object[]>(64);
                int prunedToSize = 0;
                // The reader is kept one row ahead, so after a batch readerNotEmpty tells whether
                // more rows follow.
                var readerNotEmpty = entityToProcess.Read();
                bool isFirst = false;

                while (readerNotEmpty)
                {
                    prunedToSize = 0;
                    var stashNotFull = stashedBunches.Count < fetchBufferSize;
                    while (prunedToSize < fetchBufferSize && readerNotEmpty)
                    {
                        object[] nextBunch;
                        if (stashNotFull)
                        {
                            nextBunch = new object[numCols];
                            stashedBunches.Add(nextBunch);
                        }
                        else
                            nextBunch = stashedBunches[prunedToSize];

                        for (int i = 0; i < nextBunch.Length; i++)
                            nextBunch[i] = entityToProcess[columnsToProcess[i]];
                        ++prunedToSize;
                        if (hasLeftovers)
                            unprocessedHandler.OnUnprocessed(prefix, expandable.templater, prefixedUnprocessedTags, entityToProcess);
                        readerNotEmpty = entityToProcess.Read();
                    }

                    // With fetchBufferSize 100 and 250 rows, batches hold 100, 100 and 50 rows and
                    // are resized to 101, 101 and 50; one extra is requested while rows remain.
                    if (!exactMatch)
                        expandable.templater.Resize(colNamesPassed, readerNotEmpty ? fetchBufferSize + 1 : prunedToSize);

                    // isFirst turns true after the first batch, so singleRow can hold only when
                    // the first batch contains exactly one row.
                    var singleRow = !isFirst && prunedToSize == 1;
                    isFirst = true;
                    for (int j = 0; j < prunedToSize; ++j)
                    {
                        var thisBunch = stashedBunches[j];
                        for (int i = 0; i < numCols; i++)
                        {
                            // Run is invoked before every single cell is rendered, not once per
                            // row.
                            expandable.Run();
                            var colName = prefixedColNames[i];
                            var cellVal = thisBunch[i];
                            var isExactMatch = singleRow && exactMatches[i];

                            if (isSingleRelevantTag[i])
                                binder.RenderTagWithContext(colName, expandable, colNamesPassed, cellVal, isExactMatch, true);
                            else
                                binder.RenderValue(expandable.templater, colName, cellVal, isExactMatch);
                        }
                    }
                }

                if (exactMatch)
                    foreach (string it in colNamesPassed)
                        TemplaterHelper.ReplaceAll(expandable.templater, it, null);
                else if (prunedToSize == 0 && !isFirst)
                {
                    // prunedToSize is 0 here only when the read loop never ran, meaning the result
                    // set had no rows, so the tags are sized to zero rows.
                    expandable.templater.Resize(colNamesPassed, 0);
                }
            } while (prefix.Length == 0 && entityToProcess.NextResult());
            return result;
        }
    }
}
