/*
 * Loads a chart part's XML and gathers its formula elements that point into worksheets of the
 * package, keeping each one as a parsed range tied to its worksheet and sheet-name prefix. Callers
 * build an instance with Create, then grow ranges with ExtendRows or ExtendFollowing, or rename
 * sheets. Those calls only edit the kept references and set the changed flag. Save then rebuilds
 * every gathered formula from the stored name and range and writes the document back. Retarget and
 * RenameExternal edit a document directly, swapping sheet identifiers when chart content moves
 * from one part to another.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.IO.Packaging;
using System.Xml.Linq;


namespace Templating {
	sealed partial class ChartFormulaRewriter {
		private PackagePart part;
		private XDocument document;
		private List<Reference> references;
		private readonly StringBuilder builder;
		/// <summary>
		/// Set by any edit to a reference; Save does nothing while it is false.
		/// </summary>
		private bool changed;
		private ChartFormulaRewriter(PackagePart part, XDocument document, StringBuilder builder) {
			this.part = part;
			this.document = document;
			this.builder = builder;
			this.references = new List<Reference>();
		}
		/// <summary>
		/// Yields the child elements of every matching element found under the three kinds of root
		/// element; matches without that child are dropped.
		/// </summary>
		public static IEnumerable<XElement> GetFormulaElements(XDocument document) {
			var roots = document.Root.Descendants(XmlNames.XmlName42).Concat(document.Root.Descendants(XmlNames.XmlName43)).Concat(document.Root.Descendants(XmlNames.XmlName44));
			var sources = roots.SelectMany(el => el.Descendants(), (el, elRef) => new { el, elRef }).Where(pair => pair.elRef.Name == XmlNames.XmlName39 || pair.elRef.Name == XmlNames.XmlName40).Select(pair => new { pair, source = pair.elRef.Element(XmlNames.XmlName41) }).Where(item => item.source != null);
			return sources.Select(item => item.source);
		}
		public static ChartFormulaRewriter Create(PackagePart ws, IEnumerable<PackagePart> worksheets, Func<Uri, string> getName, StringBuilder builder) {
			var doc = PackageHelper.LoadDocument(ws);
			// Keys are lower-cased, so the sheet lookup ignores case; two worksheets whose names
			// differ only in case make ToDictionary throw.
			var sheets = worksheets.Select(sheet => new { Name = getName(sheet.Uri).ToLowerInvariant(), Worksheet = sheet }).ToDictionary(it => it.Name, it => it.Worksheet);
			var rewriter = new ChartFormulaRewriter(ws, doc, builder);
			foreach (var element in GetFormulaElements(doc)) {
				var formula = element.Value;
				// Only formulas that name a sheet and resolve to a known worksheet are kept; all
				// others are left as they are.
				if (formula.Contains('!')) {
					var sheetName = XmlFragment.Unescape(formula);
					if (sheetName != null) {
						var key = sheetName.ToLowerInvariant();
						if (sheets.ContainsKey(key)) {
							var sheet = sheets[key];
							// The prefix is everything before the last '!', so a '!' inside a
							// sheet name stays in the prefix.
							var prefix = formula.Substring(0, formula.LastIndexOf('!'));
							// A prefix that already begins with the quote string is kept verbatim;
							// any other prefix goes through QuoteSheetName.
							string name = prefix.StartsWith(StringTable.jbq(558), StringComparison.Ordinal) ? prefix : RangeReference.QuoteSheetName(prefix);
							var reference = new Reference {
									Element = element,
									SheetName = name,
									Range = RangeReference.ParseArea(sheet, formula),
									Worksheet = sheet
								};
							rewriter.references.Add(reference);


						}

					}


				}




			}

			return rewriter;


		}




		public void ExtendRows(PackagePart ws, RangeReference range, int fromRow, int toRow, int rows) {



			// The row window never starts above the range's first row, even when
			// fromRow is smaller.
			fromRow = Math.Max(range.GetFirstRow(), fromRow);
			foreach (var reference in references) {
				if (reference.Range.GetFirstRow() < fromRow) {
					continue;
				}

				if (reference.Range.GetFirstRow() > toRow) {
					continue;
				}

				if (reference.Worksheet != ws) {
					continue;
				}


				// Only references whose first column falls inside the range's columns, and whose first
				// row lies in the window on the same worksheet, grow by the given row count.
				if (reference.Range.GetFirstColumn() < range.GetFirstColumn()) {
					continue;
				}

				if (reference.Range.GetFirstColumn() > range.GetLastColumn()) {
					continue;
				}


				changed = true;
				reference.Range.ExtendDown(rows);

			}


		}


		/// <summary>
		/// Grows every reference on ws that range reports as coming after it, so that it reaches
		/// lastRow.
		/// </summary>
		public void ExtendFollowing(PackagePart ws, RangeReference range, int lastRow) {
			foreach (var reference in references) {
				if (reference.Worksheet != ws) {
					continue;
				}

				if (!range.IsAfter(reference.Range)) {
					continue;
				}

				changed = true;
				reference.Range.ExtendToLastRow(lastRow);

			}


		}


		internal void RenameSheet(string oldName, string newName) {
			RenameExternal(document.Root, oldName, newName);
			string quoted = RangeReference.QuoteSheetName(newName);
			// Builds the quoted form of the old name, so a match is found whether the reference
			// stored it plain or quoted.
			string quotedOld = StringTable.jbq(558) + oldName.Replace(StringTable.jbq(558), StringTable.jbq(564)) + StringTable.jbq(558);
			foreach (var reference in references) {
				if (reference.SheetName == oldName || reference.SheetName == quotedOld) {
					changed = true;
					reference.SheetName = quoted;
				}


			}


		}


		internal static void Retarget(XDocument doc, PackageIndexer indexer, PackagePart source, PackagePart target) {
			foreach (XElement element in GetFormulaElements(doc)) {
				string sheetName = XmlFragment.Unescape(element.Value);
				if (sheetName == null) {
					continue;
				}

				// When the value does not begin with the returned name, two more characters are
				// skipped, one on each side of the name. For example, with a 6-character name the
				// text from index 8 onward is kept as the rest of the formula.
				int offset = element.Value.StartsWith(sheetName, StringComparison.Ordinal) ? 0 : 2;
				string newName = indexer.GetIdsBetween(sheetName, source.Uri, target.Uri);
				element.Value = string.Concat(RangeReference.QuoteSheetName(newName), element.Value.Substring(sheetName.Length + offset));
			}


			// The external-data formula uses the source part's id, not a sheet name, so it is
			// renamed separately.
			string oldId = indexer.GetIdForUri(source.Uri);
			string newId = indexer.GetIdsBetween(oldId, source.Uri, target.Uri);
			RenameExternal(doc.Root, oldId, newId);


		}




		private static void RenameExternal(XElement ws, string oldName, string newName) {
			XElement container = ws.Element(XmlNames.ExternalData);
			if (container == null) {
				return;
			}

			XElement formula = container.Element(XmlNames.XmlName46);
			if (formula == null) {
				return;
			}


			string text = formula.Value;
			int bracket = text.IndexOf(']');
			int mark = text.LastIndexOf('!');
			// Compares the text between the first ']' and the last '!'. For "[1]Sheet1!$A$1",
			// bracket is 2 and mark is 9, which yields "Sheet1".
			if (text.Substring(bracket + 1, mark - bracket - 1).Equals(oldName, StringComparison.Ordinal)) {
				formula.Value = text.Substring(0, bracket + 1) + newName + text.Substring(mark);
			}


		}


		public void Save(CancellationToken ct) {

			if (!changed) {

				return;
			}


			foreach (var reference in references) {
				// The shared builder is cleared before each formula so that text from the previous
				// reference does not carry over.
				builder.Length = 0;
				builder.Append(reference.SheetName);
				reference.Range.AppendFullName(builder);
				reference.Element.Value = builder.ToString();
			}


			PackageHelper.SaveDocument(part, document, ct);
			// Cleared after writing, so a repeated Save with no new edits skips the write.
			changed = false;


		}

		private class Reference {
			public PackagePart Worksheet;
			public RangeReference Range;
			public XElement Element;
			public string SheetName;
		}
	}


}
