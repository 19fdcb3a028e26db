/*
 * Renders a DataTable into the template by writing each row's column values into the tags that
 * match its columns. Bind resolves which columns have tags and passes every row to Process.
 * Process builds the prefixed tag names and resizes the template to one copy per row, unless a
 * metadata marker is present. It then renders each cell, either directly or through a nested
 * context when deeper tags sit below it. When a prefix is set, each row can also report tags under
 * that prefix that matched no column.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using ELVIVEX.Templater;

namespace Templating {

	internal sealed class TableProcessor : IRenderRule<DataTable>, IRowFiller {
		private readonly TemplateBinder binder;
		private readonly UnprocessedHandler unprocessedHandler;
		readonly char sepChar;
		internal readonly string tagPrefix;

		public TableProcessor(TemplateBinder binder, UnprocessedHandler unprocessedHandler) {
			this.binder = binder;
			this.unprocessedHandler = unprocessedHandler;
			sepChar = binder.NestedSeparator;
			tagPrefix = binder.NestedSuffix;
		}

		public bool Bind(string prefix, ExpansionRunner context, DataTable table, bool? replaceAll) {
			if (table == null) {
				return false;
			}
			var allProps = DataRowFiller.ResolveTags(prefix, table, context.templater, binder.NestedSuffix);
			if (allProps.Length == 0) {
				return false;
			}
			// With more than one row, replaceAll is forced to false, so no tag replaces every
			// occurrence with the first row's value; a single row keeps the caller's choice. The
			// missing-tag check runs only when the prefix is non-empty.
			Process(prefix, context, allProps, allProps, table.Select(), table, (table.Rows.Count > 1) ? false : replaceAll, prefix.Length > 0);
			return true;
		}

		public void Process(string prefix, ExpansionRunner context, string[] tableProps, string[] allProps, DataRow[] rows, DataTable table, bool? replaceAll, bool detectMissing) {
			var templater = context.templater;
			var processor = context.context;
			// With an empty prefix the names are used as they are; otherwise the prefix is plainly
			// concatenated, e.g. prefix "p" and name "Name" give "pName".
			var prefixedProps = (prefix.Length == 0) ? allProps : allProps.Select(it => prefix + it).ToArray();
			var metadataProps = DataRowFiller.CollectMatchingTags(prefixedProps, templater, sepChar);
			processor.Table(table.Columns);
			var hasMetadata = ELVIVEX.Templater.TemplaterHelper.HasMetadata(templater, metadataProps, StringTable.jbq(530)) || ELVIVEX.Templater.TemplaterHelper.HasMetadata(templater, metadataProps, StringTable.jbq(544));
			if (!hasMetadata && metadataProps.Any()) {
				templater.Resize(metadataProps, rows.Length);
			}
			// When every resolved name is a table column, the prefixed list is reused; otherwise
			// only the table columns get the prefix.
			var tableTags = (prefixedProps.Length == tableProps.Length) ? prefixedProps : tableProps.Select(it => prefix + it).ToArray();
			// A tag counts as nested when some metadata tag continues it with the separator char:
			// for tag T and separator s, T+s+"x" qualifies, while T+"x" does not.
			var hasNested = tableTags.Select(it => metadataProps.Any(t => t.StartsWith(it, StringComparison.Ordinal) && t.Length > it.Length && t[it.Length] == sepChar)).ToArray();
			// Stays null when there are no rows; the row loop then never runs, so it is never
			// indexed.
			var columns = (rows.Length > 0) ? tableProps.Select(t => table.Columns[t]).ToArray() : null;
			// An explicit replaceAll applies to every tag; when it is null, each tag's own nested
			// marker decides.
			var replaceFlags = tableTags.Select(it => replaceAll.HasValue ? replaceAll.Value : TemplateBinder.HasNestedMarker(templater, it)).ToArray();
			var unprocessed = false;
			List<string> nonProcessed = null;
			if (detectMissing) {
				var processed = templater.Tags.Where(it => it.StartsWith(prefix) && it.Length > prefix.Length).ToList();
				// Null when the counts match. When there are no metadata tags, every processed tag
				// is reported; otherwise only the processed tags missing from the metadata tags.
				nonProcessed = (processed.Count == metadataProps.Count) ? null
				           : (metadataProps.Count == 0) ? processed
				           : processed.Except(metadataProps).ToList();
				unprocessed = ((nonProcessed != null) && (nonProcessed.Count > 0));
			}
			foreach (var row in rows) {
				for (int i = 0; i < tableTags.Length; i++) {
					context.Run();
					var prop = tableTags[i];
					var val = row[columns[i]];
					if (hasNested[i]) {
						// The cell value is registered under its column name, and rendering
						// continues in a context built from it, so the deeper tags resolve against
						// this value.
						var nested = context.WithContext(processor.AddValue(tableProps[i], val, null));
						binder.RenderTagWithContext(prop, nested, metadataProps, val, replaceFlags[i], true);
					} else {
						binder.RenderValue(templater, prop, val, replaceFlags[i]);
					}
				}
				if (unprocessed) {
					// Reported once per row, after all of that row's cells are rendered.
					unprocessedHandler.OnUnprocessed(prefix, templater, nonProcessed, row);
				}
			}
			// Clearing happens only when a marker was found, which is exactly the case where no
			// resize was done above.
			if (!hasMetadata) {
				return;
			}
			foreach (string str in metadataProps) {
				TemplaterHelper.ReplaceAll(templater, str, null);
			}
		}
	}
}
