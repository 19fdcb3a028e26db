/*
 * Locates one template tag in the XML of a package part and later replaces it with a rendered
 * value. Create walks the text runs to collect every run the tag spans, and builds a LayoutNode
 * and a DocumentTemplate from the first of them. Render then sends the value to the handler's
 * owner, to a bound store field, or to ProcessValueSubstitution. ProcessValueSubstitution picks
 * text, XML, image, hyperlink or table expansion by the value's runtime type. Table values clone
 * the tag's cell and row, split the table grid columns to fit, and fill each new cell through
 * FillCell, which can merge cells for null values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO.Packaging;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;
using ELVIVEX.Templater;

namespace Templating
{
	/// <summary>Holder of a template tag, bit of text to be substituted with a value in the document.</summary>
	internal sealed partial class DocumentTemplate : IPathItem
	{
		/// <summary>
		/// Scratch builder passed to every PackageHelper.ReplaceInRuns call; it comes from the
		/// caller, so it may be shared with other tags.
		/// </summary>
		private readonly StringBuilder buffer;
		public readonly XDocument doc;
		private readonly TemplateBuilder docBuilder;
		/// <summary>
		/// Tag arguments followed by handler names. SetTail can rewrite its last entry or grow it
		/// by two.
		/// </summary>
		public string[] keyParts;
		public readonly PackagePart part;
		/// <summary>
		/// Runs the tag spans, in document order; Create fills it, and scope[0] is the run where
		/// the tag starts.
		/// </summary>
		private readonly XElement[] scope;
		public readonly LayoutNode handlerInfo;
		/// <summary>
		/// Counter behind NextIndex; the first call returns 1.
		/// </summary>
		private int nextIndex;
		/// <summary>
		/// Set by the first Render; a second Render throws.
		/// </summary>
		private bool isRendered;
		/// <summary>
		/// Handed to PackageHelper.InsertContent when XML elements are inserted.
		/// </summary>
		private static readonly HashSet<string> RequiredKeyPartNames = new HashSet<string>(new[] {
			StringTable.Get(19724), StringTable.Get(19744), StringTable.Get(2172), StringTable.Get(874),
			StringTable.Get(724), StringTable.Get(19766), StringTable.Get(19786), StringTable.Get(19808),
			StringTable.Get(1458), StringTable.Get(1488), StringTable.Get(19826), StringTable.Get(19864),
			StringTable.Get(19898), StringTable.Get(19938), StringTable.Get(19974), StringTable.Get(20010),
			StringTable.Get(27014), StringTable.Get(27062), StringTable.Get(27106), StringTable.Get(27154),
			StringTable.Get(27198), StringTable.Get(27256), StringTable.Get(27310), StringTable.Get(27364),
			StringTable.Get(27414), StringTable.Get(27478), StringTable.Get(27538), StringTable.Get(27602),
			StringTable.Get(20042), StringTable.Get(20052), StringTable.Get(20062), StringTable.Get(20082),
			StringTable.Get(20098), StringTable.Get(20124), StringTable.Get(20150), StringTable.Get(890)
		});
		/// <summary>
		/// True when the key parts end in the fixed marker part followed by a tail name.
		/// </summary>
		private bool isMetaToken;
		private string metaTokenName;

		public string ContextName { get { return Context.Value; } }
		public TemplateTag Context { get; private set; }
		public bool IsRendered { get { return isRendered; } }
		public bool HasTail() { return isMetaToken; }
		public string GetTail() { return metaTokenName; }
		TemplateTag IPathItem.Declaration() { return Context; }
		bool IPathItem.IsSealed() { return isRendered; }

		private DocumentTemplate(XElement element, TemplateTag keyInfo, LayoutNode handlerInfo, List<XElement> scope, PackagePart part, TemplateBuilder docBuilder, StringBuilder buffer)
		{
			doc = element.Document;
			Context = keyInfo;
			// Arguments come before the handler names, so the last two handler names end up at the
			// end of keyParts.
			keyParts = PackageHelper.Combine(keyInfo.Arguments, handlerInfo.Names);
			this.scope = scope.ToArray();
			this.part = part;
			this.handlerInfo = handlerInfo;
			this.docBuilder = docBuilder;
			this.buffer = buffer;

			// The check needs at least two handler names, so the second-to-last and last parts can
			// both come from the handler.
			if (handlerInfo.Names.Length > 1) {
				isMetaToken = keyParts[keyParts.Length-2] == StringTable.Get(18814);
				metaTokenName = isMetaToken ? keyParts[keyParts.Length-1] : null;
			}
		}

		/// <summary>Construct from the runs which hold the tag.</summary>
		public static DocumentTemplate Create(TemplateTag keyInfo, List<ElementRef> runs, PackagePart part, string[] tokenHandlers, TemplateBuilder docBuilder, StringBuilder buffer)
		{
			int endPos = -1, totalLen = 0, r;
			ElementRef run;
			// Just need to know in which run the tag starts.
			for (r = 0  ;  r < runs.Count  ;  r++) {
				run = runs[r];
				++endPos;
				totalLen += run.Text.Length;
				if (totalLen > keyInfo.Position) {
					break;
				}
			}

			List<XElement> scope = new List<XElement>(1);
			int found = 0;
			XElement element;
			int nextEnd = keyInfo.Name.Length - 1;
			int firstStart = -1;
			ElementRef toAdd;
			string thisBit;
			bool multiFind;
			// Collects runs from the starting run until two unescaped delimiters are counted, so a
			// tag split across runs is fully covered.
			do  {
				toAdd = runs[endPos++];
				element = toAdd.Element;
				thisBit = toAdd.Text;
				if (scope.Count == 0) {
					// Only the first run is searched for the tag name. Delimiters in that run
					// count only after where the name starts, while later runs count every
					// delimiter.
					firstStart = thisBit.IndexOf(keyInfo.Name, StringComparison.Ordinal);
				}
				scope.Add(element);
				// In the first run the scan starts at the last character of the name; in later
				// runs nextEnd is 0, so the whole run is scanned.
				if (thisBit.Length > nextEnd) {
					int from = nextEnd;
					int to = thisBit.Length;
					multiFind = scope.Count > 1;
					for ( ;  from < to  ;  from++) {
						if (thisBit[from] == keyInfo.Delimiter) {
							if (multiFind  ||  firstStart >= 0 && firstStart < from) {
								// A delimiter preceded by a backslash, as PreviousChar finds
								// across the scope, does not count.
								if (PackageHelper.PreviousChar(scope, from) != '\\') {	// If it's escaped, don't count it.
									found++;
								}
							}
						}
					}
				}
				nextEnd = 0;
			} while (found < 2);

			XElement one = scope[0];
			SourceElement outerSource = one as SourceElement;
			LayoutNode thisHandler = new LayoutNode(outerSource == null ? one : outerSource.Source, tokenHandlers, outerSource, docBuilder);
			DocumentTemplate result = new DocumentTemplate(element, keyInfo, thisHandler, scope, part, docBuilder, buffer);
			// A tag whose handler has an XPath is registered with the builder so it can later be
			// set through TrySetFieldValue.
			if (result.handlerInfo.XPath != null) {
				docBuilder.TryAddPartBinding(result.handlerInfo.StoreItemId, result.handlerInfo.XPath, result.ContextName, result.scope);
			}
			return result;
		}

		public void Render(object value)
		{
			// A tag renders only once; the exception message carries the tag's name.
			if (isRendered) {
				throw new ArgumentException(StringTable.Get(18832) + ContextName);
			}
			isRendered = true;
			// An owner takes the value keyed by the tag's extra data and key parts, and the
			// document text is left untouched.
			if (handlerInfo.Owner != null) {
				handlerInfo.Owner.SetKeyedValue(Context.Extra, keyParts, value);
				return;
			}
			if (handlerInfo.StoreItemId != null  &&  handlerInfo.XPath != null) {
				// If the bound store field accepts the value, the text stays as is; otherwise
				// rendering falls back to substitution.
				if (docBuilder.TrySetFieldValue(handlerInfo.StoreItemId, handlerInfo.XPath, ContextName, value)) {
					return;
				}
			}
			ProcessValueSubstitution(scope, value, true);
		}

		/// <summary>
		/// The type checks run in order. Null clears the tag, then XDocument, XElement, element
		/// sequences and images are inserted. With expand set, DataTable, 2-D arrays and 1-D arrays
		/// of equal arrays become table cells. Then Uri, then lists of lists, and anything else
		/// becomes ToString text. FillCell passes expand false, so a table value inside a cell is
		/// written as text.
		/// </summary>
		private void ProcessValueSubstitution(XElement[] scopeElements, object value, bool expand)
		{
			value = PackageHelper.FromDbValue(value);
			if (value == null) {
				ReplaceText(scopeElements, string.Empty);
				// A cell filled from a table value merges in FillCell; only the tag's own cell merges here.
				if (expand) {
					MergeEmptyCell();
				}
				return;
			}
			XDocument document = value as XDocument;
			if (document != null) {
				InsertDocument(scopeElements, document);
				return;
			}
			XElement element = value as XElement;
			if (element != null) {
				InsertElements(scopeElements, new[] { element });
				return;
			}
			IEnumerable<XElement> elements = value as IEnumerable<XElement>;
			if (elements != null) {
				InsertElements(scopeElements, elements.ToArray());
				return;
			}
			ImageInfo image = value as ImageInfo;
			if (image != null) {
				InsertImage(scopeElements, image);
				return;
			}
			if (expand) {
				DataTable table = value as DataTable;
				if (table != null) {
					if (!ProcessDataTable(scopeElements, table)) {
						ReplaceText(scopeElements, value.ToString());
					}
					return;
				}
				Array array = value as Array;
				if (array != null && array.Rank == 2) {
					if (!ProcessMatrix(scopeElements, array)) {
						ReplaceText(scopeElements, value.ToString());
					}
					return;
				}
				if (array != null && array.Rank == 1) {
					object[] objectValue = array.Cast<object>().ToArray();
					// Each element must be an array of the same rank and length as the first. For
					// example, {int[2], int[1]} fails the check and is written with ToString.
					Array[] arrayValue = objectValue.Select(AsArray).ToArray();
					int rank = arrayValue.Length > 0 && arrayValue[0] != null ? arrayValue[0].Rank : -1;
					int length = arrayValue.Length > 0 && arrayValue[0] != null ? arrayValue[0].Length : -1;
					if (rank >= 1 && !arrayValue.Any(it => it == null || it.Rank != rank || it.Length != length)) {
						if (ProcessJaggedArray(scopeElements, arrayValue)) {
							return;
						}
					}
					ReplaceText(scopeElements, value.ToString());
					return;
				}
			}
			Uri uri = value as Uri;
			if (uri != null) {
				// The builder's numbering is saved before the hyperlink is inserted.
				docBuilder.Numbering.SaveIfChanged();
				InsertHyperlink(scopeElements, uri);
				return;
			}
			if (expand) {
				IList list = value as IList;
				if (list != null && list.Count > 0 && list[0] is IList) {
					Array[] rows = PackageHelper.ToRows(list);
					if (rows != null && ProcessJaggedArray(scopeElements, rows)) {
						return;
					}
				}
			}
			ReplaceText(scopeElements, value.ToString());
		}

		private void MergeEmptyCell()
		{
			// The merge options only take effect when the handler belongs to a table.
			if (handlerInfo.Table == null) {
				return;
			}
			bool mergeNulls = HasOption(StringTable.Get(14174));
			bool spanNulls = HasOption(StringTable.Get(18890));
			// A null value merges its cell only in a table and one of the two options. The
			// merge-with-previous option wins when both are given.
			if (!mergeNulls && !spanNulls) {
				return;
			}
			// The cell is looked up from the handler's source element, not from the current scope.
			XElement cell = PackageHelper.FindAncestor(handlerInfo.Source, WordXmlNames.Cell);
			if (cell == null) {
				return;
			}
			if (mergeNulls) {
				MergeWithPrevious(cell);
			} else {
				MergeWithAbove(cell);
			}
		}

		private void ReplaceText(XElement[] scopeElements, string text)
		{
			// Text with a newline goes through WriteLines, which can turn the lines into breaks.
			if (text.Contains('\n')) {
				WriteLines(scopeElements, text);
			} else {
				PackageHelper.ReplaceInRuns(scopeElements, ContextName, text, true, buffer);
			}
		}

		public bool IsInScope(XElement element)
		{
			SourceElement source = element as SourceElement;
			SourceElement first = scope[0] as SourceElement;
			XElement start = first != null ? first.Source : scope[0];
			XElement other = source != null ? source.Source : element;
			return start.Document == other.Document && start.IsAfter(other);
		}

		private void WriteLines(XElement[] scopeElements, string text)
		{
			if (scopeElements.Length == 1 && scopeElements[0] is SourceElement) {
				SourceElement source = (SourceElement)scopeElements[0];
				source.Value = text;
				source.InvokeValueHandler();
				return;
			}
			// A single run whose text does not end with the tag name gets the text as it is,
			// newlines included.
			if (scopeElements.Length <= 1 && !scopeElements[0].Value.EndsWith(ContextName)) {
				PackageHelper.ReplaceInRuns(scopeElements, ContextName, text, true, buffer);
				return;
			}
			// The first line replaces the tag, with any trailing carriage return removed. Each
			// later line is added after the run as a break element followed by a new text element,
			// in order.
			string[] lines = text.Split('\n');
			PackageHelper.ReplaceInRuns(scopeElements, ContextName, lines[0].TrimEnd('\r'), true, buffer);
			XElement last = scopeElements[0];
			for (int i = 1; i < lines.Length; i++) {
				string line = lines[i].TrimEnd('\r');
				XElement lineBreak = new XElement(WordXmlNames.Break);
				last.AddAfterSelf(lineBreak);
				XElement textElement = new XElement(WordXmlNames.Text);
				// Lines that start or end with whitespace get the xml:space attribute, so the
				// spaces are not dropped.
				if (line.Length > 0 && (char.IsWhiteSpace(line[0]) || char.IsWhiteSpace(line[line.Length - 1]))) {
					textElement.SetAttributeValue(PackageHelper.XmlSpace, StringTable.Get(21368));
				}
				textElement.Value = line;
				lineBreak.AddAfterSelf(textElement);
				last = textElement;
			}
		}

		private void InsertImage(XElement[] scopeElements, ImageInfo image)
		{
			// The tag text is cleared first; the image goes next to the run, not into it.
			PackageHelper.ReplaceInRuns(scopeElements, ContextName, string.Empty, true, buffer);
			SourceElement source = scopeElements[0] as SourceElement;
			if (source != null && source.Name == PackageHelper.ImageRelatedName) {
				docBuilder.InsertImage(part, source.Source, image);
				return;
			}
			TemplateBuilder.ImageRecord record = docBuilder.CreateImagePart(image, part);
			// A fresh id is taken for each inserted drawing; it is filled into the markup format
			// together with the EMU size, docPr id, name and relationship id.
			int id = docBuilder.NextId();
			scopeElements[0].AddAfterSelf(XElement.Parse(string.Format(CultureInfo.InvariantCulture, StringTable.Get(21388),
				record.WidthEmu, record.HeightEmu, id, record.DocPrId, record.ImageName, record.RelationshipId)));
		}

		private void InsertHyperlink(XElement[] scopeElements, Uri uri)
		{
			XElement target = scopeElements[0];
			bool isSource = scopeElements.Length == 1 && target is SourceElement;
			// Climbs from the first run until it reaches a run or hyperlink, or an element whose
			// parent is a paragraph or hyperlink.
			while (!isSource
				&& target.Parent != null
				&& target.Name != WordXmlNames.Hyperlink
				&& target.Name != WordXmlNames.Run
				&& target.Parent.Name != WordXmlNames.Paragraph
				&& target.Parent.Name != WordXmlNames.Hyperlink) {
				target = target.Parent;
			}
			if (isSource || target.Parent == null || target.Name == WordXmlNames.Hyperlink || target.Parent.Name == WordXmlNames.Hyperlink) {
				ReplaceText(scopeElements, uri.ToString());
				return;
			}
			PackageHelper.ReplaceInRuns(scopeElements, ContextName, string.Empty, true, buffer);
			// The URI is XML-escaped because it is pasted into markup before parsing.
			string link = SecurityElement.Escape(uri.ToString());
			XElement hyperlink = XElement.Parse(string.Concat(StringTable.Get(23732), link, StringTable.Get(23806), link, StringTable.Get(24088)));
			// A run gets the link as its next sibling; any other element gets it as its last
			// child.
			if (target.Name == WordXmlNames.Run) {
				target.AddAfterSelf(hyperlink);
			} else {
				target.Add(hyperlink);
			}
		}

		private void InsertDocument(XElement[] scopeElements, XDocument document)
		{
			// Documents whose root is not the markup name are inserted as ordinary XML elements.
			if (document.Root.Name != PackageHelper.MarkupName) {
				InsertElements(scopeElements, new[] { document.Root });
				return;
			}
			PackageHelper.ReplaceInRuns(scopeElements, ContextName, string.Empty, true, buffer);
			SourceElement source = scopeElements[0] as SourceElement;
			if (source != null && source.Name == PackageHelper.ImageRelatedName) {
				docBuilder.InsertXmlPart(part, source.Source, document);
				return;
			}
			TemplateBuilder.ImageRecord record = docBuilder.CreateImageRecord(document, part);
			int id = docBuilder.NextId();
			string fallback = string.Empty;
			// When an ImageFactory is set, it can supply a fallback picture. That picture gets its
			// own image part, and NextId is still called to move the id counter past it.
			if (docBuilder.ImageFactory != null) {
				ImageInfo image = docBuilder.ImageFactory(document);
				if (image != null) {
					TemplateBuilder.ImageRecord imageRecord = docBuilder.CreateImagePart(image, part);
					docBuilder.NextId();
					fallback = string.Concat(StringTable.Get(7906), imageRecord.RelationshipId, StringTable.Get(7930));
				}
			}
			scopeElements[0].AddAfterSelf(XElement.Parse(string.Format(CultureInfo.InvariantCulture, StringTable.Get(24154),
				record.WidthEmu, record.HeightEmu, id, record.DocPrId, record.ImageName, record.RelationshipId, fallback)));
		}

		private void InsertElements(XElement[] scopeElements, XElement[] elements)
		{
			PackageHelper.ReplaceInRuns(scopeElements, ContextName, string.Empty, true, buffer);
			PackageHelper.InsertContent(scopeElements, elements, RequiredKeyPartNames, WordXmlNames.Body, HasOption);
		}

		private bool ProcessDataTable(XElement[] scopeElements, DataTable table)
		{
			// The merge flags are forced false outside a table handler, so null cells are then
			// only cleared.
			bool mergeNulls = handlerInfo.Table != null && HasOption(StringTable.Get(14174));
			bool spanNulls = handlerInfo.Table != null && HasOption(StringTable.Get(18890));
			return ExpandCells(scopeElements, table.Columns.Count,
				(cell, row, index) => FillTable(table, cell, row, index, mergeNulls, spanNulls));
		}

		private bool ProcessMatrix(XElement[] scopeElements, Array data)
		{
			int rowCount = data.GetLength(0);
			int columnCount = data.GetLength(1);
			bool mergeNulls = handlerInfo.Table != null && HasOption(StringTable.Get(14174));
			bool spanNulls = handlerInfo.Table != null && HasOption(StringTable.Get(18890));
			return ExpandCells(scopeElements, columnCount,
				(cell, row, index) => FillMatrix(data, rowCount, columnCount, cell, row, index, mergeNulls, spanNulls));
		}

		private bool ProcessJaggedArray(XElement[] scopeElements, Array[] data)
		{
			int count = data.Length;
			int firstDimension = data[0].GetLength(0);
			bool mergeNulls = handlerInfo.Table != null && HasOption(StringTable.Get(14174));
			bool spanNulls = handlerInfo.Table != null && HasOption(StringTable.Get(18890));
			return ExpandCells(scopeElements, firstDimension,
				(cell, row, index) => FillJagged(data, count, firstDimension, cell, row, index, mergeNulls, spanNulls));
		}

		/// <summary>Clones the table cell holding the tag so there is one per item and splits the grid columns to fit.</summary>
		private bool ExpandCells(XElement[] scopeElements, int itemsCount, Action<XElement, XElement, int> columnCallback)
		{
			if (itemsCount == 0) {
				return false;
			}
			XElement cell = PackageHelper.FindAncestor(scopeElements[0], WordXmlNames.Cell);
			XElement row = PackageHelper.FindAncestor(scopeElements[0], WordXmlNames.Row);
			XElement table = PackageHelper.FindAncestor(row, WordXmlNames.Table);
			if (cell == null || row == null || table == null) {
				return false;
			}
			XElement grid = table.Element(WordXmlNames.Grid);
			XElement properties = cell.Element(WordXmlNames.CellProperties);
			if (grid == null || properties == null) {
				return false;
			}
			XElement cellWidthElement = properties.Element(WordXmlNames.CellWidth);
			if (cellWidthElement == null) {
				return false;
			}
			XAttribute testProp = cellWidthElement.Attribute(WordXmlNames.Width);
			decimal testNum;
			if (testProp == null || !decimal.TryParse(testProp.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out testNum)) {
				return false;
			}
			List<XElement> cells = row.Elements(WordXmlNames.Cell).ToList();
			int position = cells.IndexOf(cell);
			if (itemsCount > 1) {
				docBuilder.MarkChanged(table);
				decimal offset = 0;
				decimal scanThis = 0;
				// offset is the summed width of the cells before the tag's cell, found by adding
				// widths through the cell and subtracting its own. Any unparseable width aborts
				// the expansion.
				for (int i = 0; i <= position; i++) {
					XAttribute widthAttribute = cells[i].Element(WordXmlNames.CellProperties)?.Element(WordXmlNames.CellWidth)?.Attribute(WordXmlNames.Width);
					if (widthAttribute == null || !decimal.TryParse(widthAttribute.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out scanThis)) {
						return false;
					}
					offset += scanThis;
				}
				offset -= scanThis;
				List<XElement> columns = grid.Elements().ToList();
				int visitant = 0;
				XElement column = null;
				decimal scan = 0;
				// Walks the grid columns until their running total passes offset, which leaves
				// column on the grid column that holds the cell's start.
				for (; visitant < columns.Count && scan <= offset; visitant++) {
					column = columns[visitant];
					XAttribute columnWidth = column.Attribute(WordXmlNames.Width);
					decimal scanThisTo;
					if (columnWidth == null || !decimal.TryParse(columnWidth.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out scanThisTo)) {
						break;
					}
					scan += scanThisTo;
				}
				int share;
				decimal firstWidth;
				// The cell width is split into itemsCount parts, and the first part takes the
				// remainder. For example, width 1000 and 3 items give share 333 and firstWidth
				// 334. If the width is not positive, the rest of the grid column is split by
				// itemsCount plus 1 instead.
				if (testNum > 0) {
					share = (int)testNum / itemsCount;
					firstWidth = testNum - (share * (itemsCount - 1));
				} else {
					share = (int)(scan - offset) / (itemsCount + 1);
					firstWidth = scan - offset - (share * itemsCount);
				}
				column = SplitGridColumn(firstWidth, column);
				for (int i = 1; i < itemsCount; i++) {
					column = SplitGridColumn(share, column);
				}
				if (testNum > 0) {
					// Setting the share width before cloning means every copy gets share. The
					// original, which stays first, then gets firstWidth.
					testProp.Value = share.ToString();
				}
				for (int i = 1; i < itemsCount; i++) {
					// The cell already has a parent, so AddAfterSelf inserts a copy. The copies
					// follow the original, giving itemsCount cells starting at position.
					cell.AddAfterSelf(cell);
				}
				if (testNum > 0 && share != firstWidth) {
					testProp.Value = firstWidth.ToString(CultureInfo.InvariantCulture);
				}
			}
			columnCallback(cell, row, position);
			return true;
		}

		/// <summary>
		/// Uses up width across grid columns starting at column. If the width ends inside a column,
		/// that column is split in two. For example, 1000 into a 3000 column leaves 1000 and 2000
		/// and returns the 2000 column. Null is returned if the grid runs out, and column is
		/// returned unchanged if a width does not parse.
		/// </summary>
		private static XElement SplitGridColumn(decimal width, XElement column)
		{
			if (column == null) {
				throw new ArgumentException(StringTable.Get(26932));
			}
			XAttribute attribute = column.Attribute(WordXmlNames.Width);
			decimal current;
			if (attribute == null || !decimal.TryParse(attribute.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out current)) {
				return column;
			}
			// Whole columns narrower than the remaining width are skipped, and their widths are
			// subtracted.
			while (width > current) {
				width -= current;
				column = (XElement)column.NextNode;
				if (column == null) {
					return null;
				}
				attribute = column.Attribute(WordXmlNames.Width);
				if (attribute == null || !decimal.TryParse(attribute.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out current)) {
					return column;
				}
			}
			if (width < current) {
				column.AddAfterSelf(column);
				column.SetAttributeValue(WordXmlNames.Width, width.ToString(CultureInfo.InvariantCulture));
				column = (XElement)column.NextNode;
				column.SetAttributeValue(WordXmlNames.Width, (current - width).ToString(CultureInfo.InvariantCulture));
				return column;
			}
			// An exact fit splits nothing and moves to the next column.
			return (XElement)column.NextNode;
		}

		private XElement FillCell(XElement cell, bool mergeNulls, bool spanNulls, bool isFirst, object value)
		{
			// The next sibling is read first, because MergeWithPrevious can remove this cell.
			XElement next = (XElement)cell.NextNode;
			if (value == DBNull.Value) {
				value = null;
			}
			if (value == null) {
				if (spanNulls) {
					MergeWithAbove(cell);
				}
				// The first column never merges leftward. A merged cell is removed, so no
				// substitution follows.
				if (mergeNulls && !isFirst && MergeWithPrevious(cell)) {
					return next;
				}
			}
			ProcessValueSubstitution(cell.Descendants(WordXmlNames.Text).ToArray(), value, false);
			return next;
		}

		private static void MergeWithAbove(XElement cell)
		{
			XElement properties = cell.Element(WordXmlNames.CellProperties);
			if (properties == null) {
				return;
			}
			// The cell's index among the cells in its row picks the cell directly above it in the
			// previous row.
			int index = cell.ElementsBeforeSelf(cell.Name).Count();
			XElement previousRow = cell.Parent.PreviousNode as XElement;
			bool isFirst = previousRow == null || previousRow.Name != cell.Parent.Name;
			if (!isFirst) {
				XElement above = previousRow.Elements(cell.Name).Skip(index).FirstOrDefault();
				if (above != null) {
					XElement aboveProperties = above.Element(WordXmlNames.CellProperties);
					// The cell above is marked with the fixed value when it has no vertical merge
					// yet.
					if (aboveProperties != null && aboveProperties.Element(WordXmlNames.VerticalMerge) == null) {
						aboveProperties.Add(new XElement(WordXmlNames.VerticalMerge, new XAttribute(WordXmlNames.Val, StringTable.Get(26996))));
					}
				}
			}
			if (properties.Element(WordXmlNames.VerticalMerge) == null) {
				if (isFirst) {
					properties.Add(new XElement(WordXmlNames.VerticalMerge, new XAttribute(WordXmlNames.Val, StringTable.Get(26996))));
				} else {
					// A vertical merge element with no value attribute continues the merge from
					// the cell above.
					properties.Add(new XElement(WordXmlNames.VerticalMerge));
				}
			}
		}

		private static bool MergeWithPrevious(XElement cell)
		{
			// Only a cell sibling can absorb this cell.
			XElement previous = (XElement)cell.PreviousNode;
			if (previous == null || previous.Name != cell.Name) {
				return false;
			}
			XElement previousProperties = previous.Element(WordXmlNames.CellProperties);
			XElement properties = cell.Element(WordXmlNames.CellProperties);
			if (previousProperties == null || properties == null) {
				return false;
			}
			XElement previousWidth = previousProperties.Element(WordXmlNames.CellWidth);
			XElement width = properties.Element(WordXmlNames.CellWidth);
			if (previousWidth != null && width != null) {
				int left = PackageHelper.ParseDigits(previousWidth.Attribute(WordXmlNames.Width).Value);
				int right = PackageHelper.ParseDigits(width.Attribute(WordXmlNames.Width).Value);
				// The previous cell's width grows by this cell's width.
				previousWidth.SetAttributeValue(WordXmlNames.Width, left + right);
			}
			XElement previousSpan = previousProperties.Element(WordXmlNames.GridSpan);
			XElement span = properties.Element(WordXmlNames.GridSpan);
			// Spans add up; a cell with no span counts as 1. For example, two cells without spans
			// leave the previous one with span 2.
			int spanCount = span != null ? PackageHelper.ParseDigits(span.Attribute(WordXmlNames.Val).Value) : 1;
			if (previousSpan != null) {
				previousSpan.SetAttributeValue(WordXmlNames.Val, PackageHelper.ParseDigits(previousSpan.Attribute(WordXmlNames.Val).Value) + spanCount);
			} else {
				previousProperties.Add(new XElement(WordXmlNames.GridSpan, new XAttribute(WordXmlNames.Val, spanCount + 1)));
			}
			cell.Remove();
			return true;
		}

		private void FillMatrix(Array data, int rowCount, int columnCount, XElement cell, XElement row, int index, bool mergeNulls, bool spanNulls)
		{
			// Copies of the row, with its already expanded cells, are inserted after it, one per
			// extra data row. No rows removes the template row.
			for (int r = 1; r < rowCount; r++) {
				row.AddAfterSelf(row);
			}
			if (rowCount == 0) {
				row.Remove();
			}
			for (int x = 0; x < rowCount; x++) {
				// Each row starts again at the tag's cell index, and FillCell moves rightward cell
				// by cell.
				cell = row.Elements(WordXmlNames.Cell).Skip(index).First();
				for (int column = 0; column < columnCount; column++) {
					cell = FillCell(cell, mergeNulls, spanNulls, column == 0, data.GetValue(x, column));
				}
				row = (XElement)row.NextNode;
			}
		}

		private void FillJagged(Array[] data, int count, int firstDimension, XElement cell, XElement row, int index, bool mergeNulls, bool spanNulls)
		{
			for (int r = 1; r < count; r++) {
				row.AddAfterSelf(row);
			}
			if (count == 0) {
				row.Remove();
			}
			// Each inner array fills one row. Its length is assumed to be firstDimension, which
			// ProcessValueSubstitution checks by requiring equal lengths.
			foreach (Array values in data) {
				cell = row.Elements(WordXmlNames.Cell).Skip(index).First();
				for (int column = 0; column < firstDimension; column++) {
					cell = FillCell(cell, mergeNulls, spanNulls, column == 0, values.GetValue(column));
				}
				row = (XElement)row.NextNode;
			}
		}

		// A table fills like a jagged array of its rows' values; column names are not written.
		private void FillTable(DataTable table, XElement cell, XElement row, int index, bool mergeNulls, bool spanNulls)
		{
			FillJagged(table.Rows.Cast<DataRow>().Select(it => (Array)it.ItemArray).ToArray(), table.Rows.Count, table.Columns.Count, cell, row, index, mergeNulls, spanNulls);
		}

		public int NextIndex()
		{
			// Increments first, so the value returned is the new count.
			return nextIndex = nextIndex + 1;
		}

		public bool ContainsElement(HashSet<XElement> included)
		{
			// Only the tag's first run is checked.
			return included.Contains(scope[0]);
		}

		/// <summary>
		/// Records the tail and registers this tag under it in tags. It then makes the key parts
		/// end with the marker part and the tail.
		/// </summary>
		public void SetTail(string tail, SlidingBuffer<DocumentTemplate> tags)
		{
			metaTokenName = tail;
			tags.AddToTag(tail, this);
			if (HasTail()) {
				// When the key parts are the handler's own Fallbacks array, it is copied first, so
				// the shared array is not changed.
				if (keyParts == handlerInfo.Fallbacks) {
					keyParts = (string[])keyParts.Clone();
				}
				keyParts[keyParts.Length - 1] = tail;
				return;
			}
			// The array grows by two to append the marker and the tail, and the tag becomes a meta
			// token.
			Array.Resize(ref keyParts, keyParts.Length + 2);
			keyParts[keyParts.Length - 2] = StringTable.Get(18814);
			keyParts[keyParts.Length - 1] = tail;
			isMetaToken = true;
		}

		public bool HasOption(string option)
		{
			// Option names are matched exactly, case included, against the tag's arguments.
			for (int i = 0; i < Context.Arguments.Length; i++) {
				if (Context.Arguments[i] == option) {
					return true;
				}
			}
			return false;
		}

		private static Array AsArray(object it)
		{
			return it as Array;
		}

		private static bool IsReservedName(string item)
		{
			return item.Equals(StringTable.Get(14200), StringComparison.OrdinalIgnoreCase);
		}
	}
}
