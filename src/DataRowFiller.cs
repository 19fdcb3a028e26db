/*
 * Fills template tags from a DataRow: ResolveTags picks the columns the template uses under a tag
 * prefix, and Bind gives the output the table's columns, then renders each chosen column's value
 * through the shared TemplateBinder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ELVIVEX.Templater;

namespace Templating
{
	sealed class DataRowFiller : IRenderRule<DataRow>, IRowFiller
	{
		readonly TemplateBinder binder;

		public DataRowFiller(TemplateBinder binder)
		{
			this.binder = binder;
		}

		/// <summary>
		/// Keeps table column order; a column qualifies when a tag equals tag+column or starts with
		/// tag+column+suffix, so with tag "Row." and suffix "." column Name matches "Row.Name" or
		/// "Row.Name.Upper".
		/// </summary>
		public static string[] ResolveTags(string tag, DataTable table, ITemplater templater, string suffix)
		{
			var tags = new List<string>(templater.Tags.Where(it => it.StartsWith(tag, StringComparison.Ordinal)));
			var columns = table.Columns.Cast<DataColumn>().Select(c => new { column = c, columnName = c.ColumnName }).Select(x => new { x, columnNameExact = tag + x.columnName }).Select(x => new { x, columnNamePrefix = x.columnNameExact + suffix }).Where(x => tags.Any(t => t == x.x.columnNameExact || t.StartsWith(x.columnNamePrefix, StringComparison.Ordinal)));
			return columns.Select(x => x.x.x.columnName).ToArray();
		}

		public static HashSet<string> CollectMatchingTags(string[] prefixes, ITemplater templater, char separator)
		{
			var result = new HashSet<string>();
			foreach (var tag in templater.Tags)
			{
				foreach (var prefix in prefixes)
				{
					// Requiring the separator right after the prefix lets prefix "A" match "A.B"
					// but not "AB"; break stops testing a tag against further prefixes once one
					// matches.
					if (prefix == tag || tag.Length > prefix.Length && tag[prefix.Length] == separator && tag.StartsWith(prefix, StringComparison.Ordinal))
					{
						result.Add(tag);
						break;
					}
				}
			}
			return result;
		}

		public bool Bind(string tag, ExpansionRunner context, DataRow renderedRow, bool? hasSingle)
		{
			if (renderedRow == null) return false;
			ITemplater templater = context.templater;
			TableBinder output = context.context;
			string[] columns = ResolveTags(tag, renderedRow.Table, templater, binder.NestedSuffix);

			if (columns.Length == 0) return false;           // Нет такой группы меток
			if (renderedRow.Table != null)
				output.Table(renderedRow.Table.Columns);
			var supportedTags = TemplateBinder.GetTagsWithPrefix(tag, templater);
			foreach (var columnName in columns)
				binder.RenderTagWithContext(tag + columnName, context, supportedTags, renderedRow[columnName], hasSingle, true);
			return true;
		}
	}
}
