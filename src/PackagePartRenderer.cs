/*
 * Locates the XML elements that hold one template tag inside a package part's document, then
 * replaces the tag's text with a value of almost any shape. Create walks the part's text fragments
 * to find the one holding the tag's position and keeps collecting elements until it has seen two
 * unescaped delimiters. Render may run only once per instance; it either hands the value to the
 * settings owner or dispatches on its type: null, XML, image, table, array, URI, list of lists or
 * plain text. Tables and arrays widen the enclosing table's grid, copy the tag's cell and row, and
 * render each cell again recursively.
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

namespace Templating
{
    internal sealed partial class PackagePartRenderer : IPathItem
    {
        /// <summary>
        /// Supplied by the caller and passed to every ReplaceInRuns call; this class never creates
        /// its own.
        /// </summary>
        readonly StringBuilder buffer;
        public readonly XDocument Document;
        /// <summary>
        /// Built from the tag arguments and the context values; it may be the same array instance
        /// as Context.Defaults, which is why SetPartName clones it before writing.
        /// </summary>
        public string[] PathSegments;
        public readonly PackagePart Part;
        /// <summary>
        /// The text elements the tag spans, in the order Create gathered them; elements[0] anchors
        /// table, hyperlink and image lookups.
        /// </summary>
        readonly XElement[] elements;
        public readonly XmlSettingsReader Context;
        /// <summary>
        /// Incremented by NextIndex before it is returned, so the first call yields 1.
        /// </summary>
        int counter;
        /// <summary>
        /// Set by Render and never cleared, so a second Render throws and IPathItem.IsSealed
        /// reports true from then on.
        /// </summary>
        bool rendering;
        /// <summary>
        /// Passed to PackageHelper.InsertContent, together with ContainsName, when element content
        /// replaces the tag.
        /// </summary>
        static readonly HashSet<string> reservedNames = new HashSet<string>(new[]
        {
            StringTable.jbq(19724),
            StringTable.jbq(19744),
            StringTable.jbq(2172),
            StringTable.jbq(874),
            StringTable.jbq(14514),
            StringTable.jbq(724),
            StringTable.jbq(19766),
            StringTable.jbq(19786),
            StringTable.jbq(19808),
            StringTable.jbq(1458),
            StringTable.jbq(1488),
            StringTable.jbq(19826),
            StringTable.jbq(19864),
            StringTable.jbq(19898),
            StringTable.jbq(19938),
            StringTable.jbq(19974),
            StringTable.jbq(20010),
            StringTable.jbq(20042),
            StringTable.jbq(20052),
            StringTable.jbq(20062),
            StringTable.jbq(20082),
            StringTable.jbq(20098),
            StringTable.jbq(20124),
            StringTable.jbq(20150),
            StringTable.jbq(890)
        });
        /// <summary>
        /// Set when the second-to-last path segment equals the marker string that SetPartName also
        /// writes; trailingSegment then holds the last segment.
        /// </summary>
        bool hasTrailingSegment;
        string trailingSegment;
        TemplateTag request;

        /// <summary>
        /// The tag's Value is the literal text that every render path searches for and replaces
        /// inside the runs.
        /// </summary>
        public string GetRequestName()
        {
            return GetRequest().Value;
        }

        public TemplateTag GetRequest()
        {
            return request;
        }

        public bool IsRendering()
        {
            return rendering;
        }

        TemplateTag IPathItem.Declaration() { return request; }

        bool IPathItem.IsSealed() { return rendering; }

        /// <summary>
        /// Private; instances come only from Create, which works out the targets and the settings
        /// reader.
        /// </summary>
        PackagePartRenderer(XDocument document, TemplateTag tag, XmlSettingsReader context, List<XElement> targets, PackagePart part, StringBuilder textBuffer)
        {
            Document = document;
            request = tag;
            PathSegments = PackageHelper.Combine(tag.Arguments, context.Values);
            elements = targets.ToArray();
            Part = part;
            Context = context;
            buffer = textBuffer;
            // With one context value or none, the trailing-segment check is skipped and both
            // fields keep their defaults (false, null).
            if (context.Values.Length > 1)
            {
                hasTrailingSegment = PathSegments[PathSegments.Length - 2] == StringTable.jbq(18814);
                trailingSegment = hasTrailingSegment ? PathSegments[PathSegments.Length - 1] : null;
            }
        }

        /// <summary>
        /// Treats parts as consecutive text fragments and tag.Position as a character offset into
        /// their concatenation.
        /// </summary>
        public static PackagePartRenderer Create(TemplateTag tag, List<ElementRef> parts, PackagePart part, string[] path, XmlSettingsReader.SettingsLevel level, StringBuilder buffer)
        {
            var index = -1;
            var length = 0;
            // Stops at the first fragment whose running length exceeds the position. For lengths
            // 5, 4, 6 and position 7, the totals are 5 and then 9, so index ends at 1.
            for (var i = 0; i < parts.Count; i++)
            {
                var item = parts[i];
                index++;
                length += item.Text.Length;
                if (length > tag.Position)
                {
                    break;
                }
            }
            var found = new List<XElement>(1);
            var delimiters = 0;
            XElement last;
            var start = tag.Name.Length - 1;
            var nameIndex = -1;
            // Each pass consumes the next fragment and records its element. If the fragments run
            // out before two delimiters are counted, indexing parts throws.
            do
            {
                var current = parts[index++];
                last = current.Element;
                var text = current.Text;
                if (found.Count == 0)
                {
                    // The name is only looked up in the first fragment; later fragments keep the
                    // index found there.
                    nameIndex = text.IndexOf(tag.Name, StringComparison.Ordinal);
                }
                found.Add(last);
                if (text.Length > start)
                {
                    var multiple = found.Count > 1;
                    for (var position = start; position < text.Length; position++)
                    {
                        if (text[position] == tag.Delimiter)
                        {
                            // In the first fragment a delimiter counts only after the tag name's
                            // position; once a second fragment has been added, every delimiter
                            // counts.
                            if (multiple || nameIndex >= 0 && nameIndex < position)
                            {
                                // A delimiter preceded by a backslash is escaped and is not
                                // counted.
                                if (PackageHelper.PreviousChar(found, position) != '\\')
                                {
                                    delimiters++;
                                }
                            }
                        }
                    }
                }
                start = 0;
            } while (delimiters < 2);
            var first = found[0];
            var source = first as SourceElement;
            // When the first element wraps another, the settings reader is built over the wrapped
            // element and the wrapper is passed along as well.
            var context = new XmlSettingsReader(source == null ? first : source.Source, path, source, level);
            return new PackagePartRenderer(last.Document, tag, context, found, part, buffer);
        }

        public void Render(object value, PackageTemplate template)
        {
            if (rendering)
            {
                throw new ArgumentException(StringTable.jbq(18832) + GetRequestName());
            }
            rendering = true;
            // With an owner present, the value is stored under the tag's Extra key and path and
            // the document is left unchanged; rendering is still set, so a repeat call still
            // throws.
            if (Context.Owner != null)
            {
                Context.Owner.SetKeyedValue(GetRequest().Extra, PathSegments, value);
                return;
            }
            RenderValue(elements, value, template, true);
        }

        /// <summary>
        /// topLevel is true only for the tag itself; cells filled during table expansion pass
        /// false, so nested tables and arrays are not expanded again and empty cells are not
        /// merge-marked.
        /// </summary>
        void RenderValue(XElement[] targets, object value, PackageTemplate template, bool topLevel)
        {
            // Normalised before the null test, so whatever FromDbValue maps to null renders as
            // empty text.
            value = PackageHelper.FromDbValue(value);
            if (value == null)
            {
                RenderText(targets, string.Empty);
                // A cell filled from a table value is not the tag's cell; only the tag's own cell is
                // marked.
                if (topLevel)
                {
                    MarkEmptyValue(template);
                }
                return;
            }
            var document = value as XDocument;
            if (document != null)
            {
                RenderDocument(targets, document, template);
                return;
            }
            var element = value as XElement;
            if (element != null)
            {
                RenderElements(targets, new[] { element });
                return;
            }
            var children = value as IEnumerable<XElement>;
            if (children != null)
            {
                RenderElements(targets, children.ToArray());
                return;
            }
            var image = value as ELVIVEX.Templater.ImageInfo;
            if (image != null)
            {
                RenderImage(targets, image, template);
                return;
            }
            if (topLevel)
            {
                var table = value as DataTable;
                if (table != null)
                {
                    if (!RenderTable(targets, table, template))
                    {
                        RenderText(targets, value.ToString());
                    }
                    return;
                }
                var array = value as Array;
                if (array != null && array.Rank == 2)
                {
                    if (!RenderArrays(targets, PackageHelper.SplitRows(array, array.GetLength(0), array.GetLength(1)), template, array.GetLength(1)))
                    {
                        RenderText(targets, value.ToString());
                    }
                    return;
                }
                if (array != null && array.Rank == 1)
                {
                    // A one-dimensional array is taken as jagged rows; every element must be an
                    // Array with the first row's rank and length. For example { {1,2}, {3} } fails
                    // the length check and is rendered via ToString.
                    var rows = array.Cast<object>().ToArray().Select(it => it as Array).ToArray();
                    var expectedRank = rows.Length > 0 && rows[0] != null ? rows[0].Rank : -1;
                    var expectedLength = rows.Length > 0 && rows[0] != null ? rows[0].Length : -1;
                    if (expectedRank < 1
                        || rows.Any(it => it == null || it.Rank != expectedRank || it.Length != expectedLength)
                        || !RenderArrays(targets, rows, template))
                    {
                        RenderText(targets, value.ToString());
                    }
                    return;
                }
            }
            var uri = value as Uri;
            if (uri != null)
            {
                RenderHyperlink(targets, uri, template);
                return;
            }
            var list = value as IList;
            // Only a non-empty list whose first item is itself a list is treated as rows; a null
            // result from ToRows falls back to text.
            if (list != null && list.Count > 0 && list[0] is IList)
            {
                var rows = PackageHelper.ToRows(list);
                if (rows == null || !RenderArrays(targets, rows, template))
                {
                    RenderText(targets, value.ToString());
                }
                return;
            }
            RenderText(targets, value.ToString());
        }

        /// <summary>
        /// Acts only when the settings item exists and the tag names one of the two merge
        /// arguments; it then flags the cell enclosing Context.Root and marks the item as
        /// protected.
        /// </summary>
        void MarkEmptyValue(PackageTemplate template)
        {
            if (Context.Item == null)
            {
                return;
            }
            var mergeColumns = ContainsName(StringTable.jbq(14174));
            var mergeRows = ContainsName(StringTable.jbq(18890));
            if (!mergeColumns && !mergeRows)
            {
                return;
            }
            var cell = PackageHelper.FindAncestor(Context.Root, XmlNames2.CellName);
            if (cell == null)
            {
                return;
            }
            if (mergeColumns)
            {
                cell.SetAttributeValue(XmlNames2.HorizontalMergeName, StringTable.jbq(13682));
                template.MarkProtected(Context.Item);
            }
            if (mergeRows)
            {
                cell.SetAttributeValue(XmlNames2.VerticalMergeName, StringTable.jbq(13682));
                template.MarkProtected(Context.Item);
            }
        }

        /// <summary>
        /// Compares the wrapped source elements where present. It returns false for elements in
        /// different documents, and true when this tag's first element lies after the given one in
        /// document order.
        /// </summary>
        public bool IsAfterFirstElement(XElement element)
        {
            var source = element as SourceElement;
            var first = elements[0] as SourceElement;
            XElement start = first != null ? first.Source : elements[0];
            XElement other = source != null ? source.Source : element;
            if (start.Document != other.Document)
            {
                return false;
            }
            return start.IsAfter(other);
        }

        /// <summary>
        /// Requires the first target to be a SourceElement with the image-related name; otherwise
        /// it throws. The tag text is removed before the image is inserted at the wrapped element.
        /// </summary>
        void RenderImage(XElement[] targets, ELVIVEX.Templater.ImageInfo image, PackageTemplate template)
        {
            var source = targets[0] as SourceElement;
            if (source == null || source.Name != PackageHelper.ImageRelatedName)
            {
                throw new NotSupportedException(StringTable.jbq(18914));
            }
            PackageHelper.ReplaceInRuns(targets, GetRequestName(), string.Empty, false, buffer);
            template.InsertImage(Part, source.Source, image);
        }

        void RenderHyperlink(XElement[] targets, Uri uri, PackageTemplate template)
        {
            var current = targets[0];
            var single = targets.Length == 1 && current is SourceElement;
            // Climbs until it reaches a hyperlink or run, an element whose parent is a paragraph
            // or hyperlink, or the root.
            while (!single
                && current.Parent != null
                && current.Name != XmlNames2.HyperlinkName
                && current.Name != XmlNames2.RunName
                && current.Parent.Name != XmlNames2.ParagraphName
                && current.Parent.Name != XmlNames2.HyperlinkName)
            {
                current = current.Parent;
            }
            // A lone source element, a walk that reached the root, or a place already inside a
            // hyperlink all get the URI as plain text, since no hyperlink can be nested there.
            if (single
                || current.Parent == null
                || current.Name == XmlNames2.HyperlinkName
                || current.Parent.Name == XmlNames2.HyperlinkName)
            {
                RenderText(targets, uri.ToString());
                return;
            }
            var link = uri.ToString();
            PackageHelper.ReplaceInRuns(targets, GetRequestName(), string.Empty, false, buffer);
            // Registers the link as an external relationship of the part; the returned id ties the
            // new hyperlink element to it.
            var relationId = template.store.AddRelationship(Part, link, StringTable.jbq(19114), TargetMode.External, null);
            var parts = new string[5];
            parts[0] = StringTable.jbq(19272);
            parts[1] = relationId;
            parts[2] = StringTable.jbq(19644);
            // Escaping keeps characters such as & and < in the URI from breaking the markup parsed
            // on the next line.
            parts[3] = SecurityElement.Escape(link);
            parts[4] = StringTable.jbq(19692);
            var hyperlink = XElement.Parse(string.Concat(parts));
            // A run gets the hyperlink as its next sibling; any other element gets it as its last
            // child.
            if (current.Name == XmlNames2.RunName)
            {
                current.AddAfterSelf(hyperlink);
            }
            else
            {
                current.Add(hyperlink);
            }
        }

        /// <summary>
        /// Any newline sends the text down the multi-line path, which can add break elements.
        /// </summary>
        void RenderText(XElement[] targets, string text)
        {
            if (text.Contains('\n'))
            {
                RenderMultiline(targets, text);
                return;
            }
            PackageHelper.ReplaceInRuns(targets, GetRequestName(), text, false, buffer);
        }

        void RenderElements(XElement[] targets, XElement[] content)
        {
            PackageHelper.ReplaceInRuns(targets, GetRequestName(), string.Empty, false, buffer);
            PackageHelper.InsertContent(targets, content, reservedNames, XmlNames2.TextBodyName, ContainsName);
        }

        /// <summary>
        /// Only a root named MarkupName is treated as image markup and needs an image-related
        /// source element; any other document is inserted as ordinary element content.
        /// </summary>
        void RenderDocument(XElement[] targets, XDocument document, PackageTemplate template)
        {
            if (document.Root.Name != PackageHelper.MarkupName)
            {
                RenderElements(targets, new[] { document.Root });
                return;
            }
            var source = targets[0] as SourceElement;
            if (source == null || source.Name != PackageHelper.ImageRelatedName)
            {
                throw new NotSupportedException(StringTable.jbq(18914));
            }
            PackageHelper.ReplaceInRuns(targets, GetRequestName(), string.Empty, false, buffer);
            template.InsertImageDocument(Part, source.Source, document);
        }

        bool RenderTable(XElement[] targets, DataTable table, PackageTemplate template)
        {
            // The merge flags are worked out once here and captured by the fill delegate for every
            // cell.
            var mergeColumns = Context.Item != null && ContainsName(StringTable.jbq(14174));
            var mergeRows = Context.Item != null && ContainsName(StringTable.jbq(18890));
            Action<XElement, XElement, int> fill = (cell, row, index) => RenderTableRows(table, cell, row, index, template, mergeColumns, mergeRows);
            return ExpandTable(targets, table.Columns.Count, fill, template);
        }

        bool RenderArrays(XElement[] targets, Array[] rows, PackageTemplate template, int columns = 0)
        {
            var rowCount = rows.Length;
            // The column count comes from the first row's length. With no rows the caller's value
            // is used, which defaults to 0 and makes ExpandTable return false, so an empty jagged
            // input renders as text. A 2-D array passes its real width, so zero rows still expand
            // and then drop the template row.
            var columnCount = rowCount > 0 ? rows[0].GetLength(0) : columns;
            var mergeColumns = Context.Item != null && ContainsName(StringTable.jbq(14174));
            var mergeRows = Context.Item != null && ContainsName(StringTable.jbq(18890));
            Action<XElement, XElement, int> fill = (cell, row, index) => RenderArrayRows(rows, rowCount, columnCount, row, index, template, mergeColumns, mergeRows);
            return ExpandTable(targets, columnCount, fill, template);
        }

        /// <summary>
        /// Returns false before any change when the count is zero, when the tag is not inside a
        /// cell, row and table, when the table has no grid, or when the tag's grid column has no
        /// parseable width. The caller then falls back to text.
        /// </summary>
        bool ExpandTable(XElement[] targets, int count, Action<XElement, XElement, int> fill, PackageTemplate template)
        {
            if (count == 0)
            {
                return false;
            }
            var cell = PackageHelper.FindAncestor(targets[0], XmlNames2.CellName);
            var row = PackageHelper.FindAncestor(targets[0], XmlNames2.RowName);
            var table = PackageHelper.FindAncestor(row, XmlNames2.TableName);
            if (cell == null || row == null || table == null)
            {
                return false;
            }
            var grid = table.Element(XmlNames2.GridName);
            if (grid == null)
            {
                return false;
            }
            var cells = row.Elements(XmlNames2.CellName).ToList();
            var columns = grid.Elements().ToList();
            // Column count after expansion: existing cells plus the new data columns minus the
            // grid columns already present. For 3 cells, 4 data columns and a 3-column grid this
            // gives 4, so the tag cell's grid column ends up repeated into 4 equal columns. A grid
            // already as wide as the expanded row keeps its columns (total 1).
            var total = Math.Max(1, cells.Count + count - columns.Count);
            var index = cells.IndexOf(cell);
            var column = columns.Skip(index).FirstOrDefault();
            var width = column == null ? null : column.Attribute(StringTable.jbq(848));
            decimal size;
            if (width == null || !decimal.TryParse(width.Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out size))
            {
                return false;
            }
            // Integer division: the width is truncated to a whole number before being split, so a
            // width of 2400 over 7 columns gives 342 each and the remainder is dropped.
            size = (int)size / total;
            width.Value = size.ToString();
            // Adding an element that already has a parent inserts a copy. The total - 1 copies of
            // the grid column all carry the reduced width, because the width was written first.
            for (var i = 1; i < total; i++)
            {
                column.AddAfterSelf(column);
            }
            // The count - 1 copies of the tag cell keep the tag text; every copy is overwritten
            // later by fill.
            for (var i = 1; i < count; i++)
            {
                cell.AddAfterSelf(cell);
            }
            template.MarkProtected(table);
            // The fill delegate receives the original tag cell, now the first of the data cells,
            // together with its row and position.
            fill(cell, row, index);
            return true;
        }

        XElement RenderCell(XElement cell, PackageTemplate template, bool mergeColumns, bool mergeRows, object value, int? columnSpan, int? rowSpan)
        {
            // The next sibling is read before rendering, so the caller steps to the following cell
            // whatever rendering does inside this one. It must be an element or null.
            var next = (XElement)cell.NextNode;
            if (value != null)
            {
                // Spans are only written for non-null values; RenderArrayRows turns a null that
                // starts a span into an empty string so that it qualifies.
                if (mergeColumns && columnSpan.HasValue)
                {
                    cell.SetAttributeValue(XmlNames2.ColumnSpanName, columnSpan.Value);
                }
                if (mergeRows && rowSpan.HasValue)
                {
                    cell.SetAttributeValue(XmlNames2.RowSpanName, rowSpan.Value);
                }
            }
            RenderValue(cell.Descendants(XmlNames2.TextName).ToArray(), value, template, false);
            return next;
        }

        // A table fills the rows like a jagged array of its rows' values; column names are not written.
        void RenderTableRows(DataTable table, XElement cell, XElement row, int index, PackageTemplate template, bool mergeColumns, bool mergeRows)
        {
            RenderArrayRows(table.Rows.Cast<DataRow>().Select(it => it.ItemArray).ToArray(), table.Rows.Count, table.Columns.Count, row, index, template, mergeColumns, mergeRows);
        }

        /// <summary>
        /// Row copies include the tag cell and its copies. A row count of zero removes the template
        /// row, so nothing of the tag is left.
        /// </summary>
        void RenderArrayRows(Array[] rows, int rowCount, int columnCount, XElement row, int index, PackageTemplate template, bool mergeColumns, bool mergeRows)
        {
            for (var copy = 1; copy < rowCount; copy++)
            {
                row.AddAfterSelf(row);
            }
            if (rowCount == 0)
            {
                row.Remove();
            }
            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                var values = rows[rowIndex];
                // Every row copy has the same layout, so the data always starts at the tag cell's
                // index.
                var cell = row.Elements(XmlNames2.CellName).Skip(index).First();
                for (var column = 0; column < columnCount; column++)
                {
                    var value = PackageHelper.FromDbValue(values.GetValue(column));
                    int? columnSpan = null;
                    // A column span starts at a value, or at column 0, when the next value is
                    // null, and it covers the run of nulls that follows. For A, null, null, B,
                    // column 0 gets span 3 and B gets none; the covered cells stay and render as
                    // empty.
                    if (mergeColumns
                        && (value != null || column == 0)
                        && column + 1 < columnCount
                        && PackageHelper.FromDbValue(values.GetValue(column + 1)) == null)
                    {
                        value = value ?? string.Empty;
                        columnSpan = 2;
                        for (var next = column + 2; next < columnCount; next++)
                        {
                            if (PackageHelper.FromDbValue(values.GetValue(next)) != null)
                            {
                                break;
                            }
                            columnSpan++;
                        }
                    }
                    int? rowSpan = null;
                    // Same rule downward. For a column reading X, null, Y, the first row gets row
                    // span 2.
                    if (mergeRows
                        && (value != null || rowIndex == 0)
                        && rowIndex + 1 < rowCount
                        && PackageHelper.FromDbValue(rows[rowIndex + 1].GetValue(column)) == null)
                    {
                        value = value ?? string.Empty;
                        rowSpan = 2;
                        for (var next = rowIndex + 2; next < rowCount; next++)
                        {
                            if (PackageHelper.FromDbValue(rows[next].GetValue(column)) != null)
                            {
                                break;
                            }
                            rowSpan++;
                        }
                    }
                    cell = RenderCell(cell, template, mergeColumns, mergeRows, value, columnSpan, rowSpan);
                }
                // The copies were inserted directly after the template row, so the next sibling is
                // the next data row.
                row = (XElement)row.NextNode;
            }
        }

        void RenderMultiline(XElement[] targets, string text)
        {
            // A single wrapped element takes the whole text, newlines included, and its value
            // handler is invoked.
            if (targets.Length == 1 && targets[0] is SourceElement)
            {
                var source = (SourceElement)targets[0];
                source.Value = text;
                source.InvokeValueHandler();
                return;
            }
            // A single target whose text does not end with the tag name takes the text unchanged,
            // with no break elements.
            if (targets.Length <= 1 && !targets[0].Value.EndsWith(GetRequestName()))
            {
                PackageHelper.ReplaceInRuns(targets, GetRequestName(), text, false, buffer);
                return;
            }
            var lines = text.Split('\n');
            // The first line replaces the tag; any trailing carriage return is trimmed so that
            // "a\r\nb" gives "a" and "b".
            PackageHelper.ReplaceInRuns(targets, GetRequestName(), lines[0].TrimEnd('\r'), false, buffer);
            var current = targets[0];
            XAttribute[] attributes = null;
            XElement properties = null;
            // When the text sits in a run, each further line gets a new run carrying the run's
            // attributes and properties, so its formatting is repeated.
            if (current.Parent.Name == XmlNames2.RunName)
            {
                current = current.Parent;
                attributes = current.Attributes().ToArray();
                properties = current.Element(XmlNames2.RunPropertiesName);
            }
            // Each further line adds a break followed by its text, chained after the previous
            // insertion to keep the order.
            for (var line = 1; line < lines.Length; line++)
            {
                var value = lines[line].TrimEnd('\r');
                var lineBreak = new XElement(XmlNames2.BreakName);
                current.AddAfterSelf(lineBreak);
                var textElement = new XElement(XmlNames2.TextName);
                textElement.Value = value;
                if (attributes == null)
                {
                    lineBreak.AddAfterSelf(textElement);
                    current = textElement;
                }
                else
                {
                    lineBreak.AddAfterSelf(new XElement(XmlNames2.RunName));
                    var run = lineBreak.NextNode as XElement;
                    run.Add(attributes);
                    if (properties != null)
                    {
                        run.Add(properties);
                    }
                    run.Add(textElement);
                    current = run;
                }
            }
        }

        public int NextIndex()
        {
            return counter = counter + 1;
        }

        public bool OverlapsElements(HashSet<XElement> set)
        {
            return set.Overlaps(elements);
        }

        public bool HasTrailingSegment()
        {
            return hasTrailingSegment;
        }

        public string GetTrailingSegment()
        {
            return trailingSegment;
        }

        /// <summary>
        /// Registers the name with the tag buffer, then either overwrites the existing trailing
        /// segment or appends the marker and the name.
        /// </summary>
        public void SetPartName(string name, SlidingBuffer<PackagePartRenderer> tags)
        {
            trailingSegment = name;
            tags.AddToTag(name, this);
            if (HasTrailingSegment())
            {
                // Cloning first keeps the shared defaults array from being changed through this
                // instance.
                if (PathSegments == Context.Defaults)
                {
                    PathSegments = (string[])PathSegments.Clone();
                }
                PathSegments[PathSegments.Length - 1] = name;
                return;
            }
            // Array.Resize allocates a new array, so no clone is needed on this path.
            Array.Resize(ref PathSegments, PathSegments.Length + 2);
            PathSegments[PathSegments.Length - 2] = StringTable.jbq(18814);
            PathSegments[PathSegments.Length - 1] = name;
            hasTrailingSegment = true;
        }

        /// <summary>
        /// Uses exact ordinal string equality against each tag argument.
        /// </summary>
        public bool ContainsName(string name)
        {
            for (var i = 0; i < GetRequest().Arguments.Length; i++)
            {
                if (GetRequest().Arguments[i] == name)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
