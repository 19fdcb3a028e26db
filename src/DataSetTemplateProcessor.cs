/*
 * Binds a DataSet to a template pattern in one of three ways, chosen in Bind. If a resolved tag
 * carries the metadata name StringTable.jbq(15334), the templater is cloned once per distinct
 * value of that column, and each copy gets only the matching rows of every table. Otherwise, if
 * the DataSet has relations, each remaining table is rendered, and then every row's child rows are
 * rendered under a context that names the child table. With neither, each table goes whole to the
 * shared TableProcessor.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ELVIVEX.Templater;

#endregion

namespace Templating
{
    sealed class DataSetTemplateProcessor : IRenderRule<DataSet>, IRowFiller
    {
        /// <summary>
        /// Every branch of Bind and ProcessChildChain ends in this processor's Process method, and
        /// its tagPrefix is used when tags are resolved.
        /// </summary>
        private readonly TableProcessor tableProcessor;

        #region IRowFiller Members

        public DataSetTemplateProcessor(TableProcessor tableProcessor)
        {
            this.tableProcessor = tableProcessor;
        }
        
        /// <summary>
        /// Returns false for a null DataSet. It returns true once a grouping column or relation
        /// walk has run, and for unrelated tables only when at least one tag was resolved. byValue
        /// is forwarded only in the relation walk.
        /// </summary>
        public bool Bind(string pattern, ExpansionRunner runner, DataSet dataset, bool? byValue)
        {
            if (dataset == null)
                return false;

            var templater = runner.templater;

            // Maps each table to the tag names the pattern uses for it; the same name may appear
            // under several tables.
            var tableTags = dataset.Tables.Cast<DataTable>().ToDictionary(
                dataTable => dataTable,
                dataTable => DataRowFiller.ResolveTags(pattern, dataTable, templater, tableProcessor.tagPrefix));
            
            // Distinct union of all tag names; it drives the grouping check and limits which
            // columns the relation walk propagates.
            var processed = tableTags.Values.SelectMany(it => it).Distinct().ToList();
            
            foreach (string column in processed)
            {
                var metadata = templater.GetMetadata(column, true);

                // Only a column whose metadata includes this name, compared case-insensitively,
                // triggers the per-value cloning below.
                if (!metadata.Any(name => name.Equals(StringTable.jbq(15334), StringComparison.OrdinalIgnoreCase)))
                    continue;

                // The table with the most distinct values in this column sets the copy count; with
                // 3 values, the original plus 2 clones yield 3 runners. With no rows the one value
                // is null, which matches no row, so the original runner empties the region.
                var result = tableTags.Keys.Where(table => table.Columns.Contains(column)).Select(table => new
                {
                    table,
                    distinctValues = table.Select().Select(it => it[column]).Distinct().ToArray()
                }).OrderByDescending(it => it.distinctValues.Length).Select(it => it.distinctValues).First().DefaultIfEmpty().ToArray();

                // The original templater is copy zero, so with one distinct value Clone is asked
                // for no copies and only the original renders.
                var templaters = new[] { templater }.Concat(templater.Clone(result.Length - 1)).ToList();
                
                for (var index = 0; index < templaters.Count; index++)
                {
                    // Copy index matches value index, so each runner renders exactly one group
                    // value.
                    var state = result[index];
                    var newRunner = new ExpansionRunner(templaters[index], runner.context, runner.Cancellation);
                    
                    foreach (var tableColumnsPair in tableTags)
                    {
                        // Tables lacking the grouping column get an empty row array for every
                        // copy, since the Contains check fails for each row.
                        var rows = tableColumnsPair.Key.Select().Where(it => tableColumnsPair.Key.Columns.Contains(column) && object.Equals(it[column], state)).ToList().ToArray();
                        var columnsToSet = tableColumnsPair.Value.Except(new[] { column }).ToArray();

                        tableProcessor.Process(pattern, newRunner, columnsToSet, columnsToSet, rows, tableColumnsPair.Key, null, pattern.Length > 0);
                    }
                }

                // Returns after the first grouping column, so no later tagged column in processed
                // is grouped.
                return true;
            }

            if (dataset.Relations.Count != 0 && dataset.Tables.Count != 0)
            {
                var relations = dataset.Relations.Cast<DataRelation>().ToList();
                // Pairs run from child to parent table, and the sorted list decides which
                // remaining table starts each chain below.
                var tables = DependencySorter.TopologicalSort(dataset.Tables.Cast<DataTable>(), relations.Select(relation => new KeyValuePair<DataTable, DataTable>(relation.ChildTable, relation.ParentTable))).ToList();

                // Each pass removes tables[0] inside ProcessChildChain, along with every
                // descendant reached through its rows, so the loop ends once the list is empty.
                do
                {
                    var childTable = tables[0];
                    // Only columns of this table that the pattern uses are propagated.
                    var propagateColumns = childTable.Columns.Cast<DataColumn>().Select(column => column.ColumnName).Intersect(processed).ToArray();
                    var rows = childTable.Select();
                    ProcessChildChain(pattern, runner, byValue, childTable, tables, relations, rows, propagateColumns, processed);
                } while (tables.Count > 0);

                return true;
            }

            foreach (var childKvp in tableTags)
            {
                var rows = childKvp.Key.Select();
                tableProcessor.Process(pattern, runner, childKvp.Value, childKvp.Value, rows, childKvp.Key, false, false);
            }

            return processed.Any();
        }

        /// <summary>
        /// Renders one table's rows and then recurses into each row's child rows for every direct
        /// relation. propagatedColumnNames are the columns set at this level, and
        /// descriptiveColumnNames limits which descendant columns may be added.
        /// </summary>
        private void ProcessChildChain(string pattern, ExpansionRunner runner, bool? byValue, DataTable childTable, List<DataTable> remainingTables, List<DataRelation> relations, DataRow[] rows, string[] propagatedColumnNames,
                                        List<string> descriptiveColumnNames)
        {
            var binder = runner.context;

            // Removing the table here keeps the Bind loop from starting another chain at it.
            remainingTables.Remove(childTable);

            var childColumnNames = new List<string>();
            var childRelations = ExtractChildRelationsRecursively(childTable, relations, new HashSet<DataTable>(), childColumnNames);
            
            if (childRelations.Count != 0)
            {
                // Descendant columns the pattern uses that this level does not already set;
                // descendants with A and B, a pattern using B and C, and nothing propagated give
                // B.
                var childPropagateColumns = childColumnNames.Intersect(descriptiveColumnNames).Except(propagatedColumnNames).Distinct().ToList();

                // byValue passes through only when exactly one row is rendered, otherwise null.
                tableProcessor.Process(pattern, runner, propagatedColumnNames, propagatedColumnNames.Union(childPropagateColumns).ToArray(), rows, childTable, rows.Length == 1 ? byValue : null, false);

                foreach (var childRelation in childRelations)
                {
                    var siblingColumnNames = childRelation.ChildTable.Columns.Cast<DataColumn>().Select(_ => _.ColumnName).Intersect(childPropagateColumns).ToArray();
                    // The context gains the child table under an empty name before any of its rows
                    // are rendered.
                    var childRunner = runner.WithContext(binder.AddValue(string.Empty, childRelation.ChildTable, null));
                    
                    foreach (var row in rows)
                    {
                        var childRows = row.GetChildRows(childRelation);
                        // Nested levels always get byValue false and only the propagated columns
                        // that this child table owns.
                        ProcessChildChain(pattern, childRunner, false, childRelation.ChildTable, remainingTables, relations, childRows, siblingColumnNames, childPropagateColumns);
                    }
                }
            }
            else
            {
                var filteredRunner = runner.WithContext(binder.AddValue(string.Empty, childTable, null));

                tableProcessor.Process(pattern, filteredRunner, propagatedColumnNames, propagatedColumnNames, rows, childTable, rows.Length == 1 ? byValue : null, false);
            }
        }

        /// <summary>
        /// Returns only the direct child relations of parent, but walks all descendants to collect
        /// their column names, possibly with repeats. The visited set stops the walk at a table
        /// already seen, which returns null there.
        /// </summary>
        private static List<DataRelation> ExtractChildRelationsRecursively(DataTable parent, List<DataRelation> relations, HashSet<DataTable> accumulated, List<string> accumulatedColumnNames)
        {
            if (accumulated.Contains(parent))
                return null;

            // bottom-up - get child tables
            var childRelations = relations.Where(it => it.ParentTable == parent).ToList();

            accumulated.Add(parent);
            
            foreach (var rel in childRelations)
            {
            	accumulatedColumnNames.AddRange(rel.ChildTable.Columns.Cast<DataColumn>().Select(it => it.ColumnName));
                ExtractChildRelationsRecursively(rel.ChildTable, relations, accumulated, accumulatedColumnNames);
            }

            return childRelations;
        }

        #endregion
    }
}
