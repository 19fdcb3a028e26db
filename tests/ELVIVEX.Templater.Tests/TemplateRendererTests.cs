/*
 * These xUnit tests call the templating library's lower layers directly: range parsing and
 * shifting, formula and chart rewriting, the shared string table, the named range index, sheet
 * chunk building and a few TemplateRenderer internals. Every test builds small XML parts in the
 * fixture's in-memory package, and xUnit makes a fresh fixture for each test. Part, Row and Sheets
 * assemble the input. Rows and Text turn the results into short strings that the assertions
 * compare. Where a constructor would need a whole workbook, objects are made uninitialized and Set
 * fills only the fields the called method reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Templating;
using Xunit;

namespace ELVIVEX.Templater.Tests
{
    // The spreadsheet processor stops in PackageIndexer's constructor under the stand-in string
    // table, so these tests reach the rules below it with hand-built parts.
    public class TemplateRendererTests
    {
        /// <summary>
        /// Read/write package in memory; every part a test creates lives here, so part names must
        /// not repeat within one test, because CreatePart refuses a URI that already exists.
        /// </summary>
        private readonly Package package = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);

        /// <summary>
        /// Creates "/name.xml" and saves a document whose "root" element holds the given content,
        /// which may mix attributes and elements.
        /// </summary>
        private PackagePart Part(string name, params object[] content)
        {
            var part = package.CreatePart(new Uri("/" + name + ".xml", UriKind.Relative), "application/xml");
            // Disposing the stream completes the save before anything reads the part back.
            using (var stream = part.GetStream()) new XDocument(new XElement("root", content)).Save(stream);
            return part;
        }

        /// <summary>
        /// Renders a reference through AppendTo; the tests show no sheet name in the result even
        /// for a qualified reference.
        /// </summary>
        private static string Text(RangeReference r) { var b = new StringBuilder(); r.AppendTo(b); return b.ToString(); }

        // Each cell's text ends with its own reference, such as "A1" or "[t]C1".
        private static XElement Row(int row, params string[] cells)
        {
            // The reference attribute is the last two characters of the text, so this only suits
            // one-letter, one-digit cells; "[t]C1" gets "C1" and keeps its full text as the value.
            return new XElement("row", new XAttribute(XmlNames.ReferenceAttribute, row), cells.Select(c => new XElement("c", new XAttribute(XmlNames.ReferenceAttribute, c.Substring(c.Length - 2)), new XElement(XmlNames.Value, c))));
        }

        /// <summary>
        /// Lists each node as "position:values", so a row moved from 4 to 6 with cells A4 and C4
        /// reads "6:A4,C4".
        /// </summary>
        private static string Rows(PartBuilder sheet)
        {
            var rows = new List<string>();
            for (var node = sheet.GetFirstNode(); node != null; node = node.NextNode)
                rows.Add(node.Position + ":" + string.Join(",", node.Entries.Select(e => e.ValueElement.Value)));
            return string.Join(" ", rows);
        }

        private static void Set(object target, string field, object value)
        {
            // GetField finds only fields declared on the runtime type itself; a wrong name yields
            // null and the call throws.
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
        }

        // The workbook part lists the sheet names; PackageIndexer finds it through the mapped path.
        private PackageIndexer Indexer(string name, params string[] sheets)
        {
            // One "s" element per sheet name, each carrying the name in the jbq(4286) attribute.
            var book = Part(name, new XElement(XmlNames.Sheets, sheets.Select(n => new XElement("s", new XAttribute(StringTable.jbq(4286), n)))));
            // Any other lookup gets an empty array, so the book is the only part the indexer can
            // find; the remaining arguments are left null, zero or false.
            return new PackageIndexer(p => p == StringTable.jbq(17406) ? new[] { book } : new PackagePart[0], null, null, CancellationToken.None, 0, 0, package, null, false, null);
        }

        private SheetBuilder Sheets(PackagePart sheet, params string[] fragments)
        {
            // The book name comes from the sheet's file name ("/down.xml" gives "book-down"), so
            // two Sheets calls in one test never create the same part.
            var indexer = Indexer("book-" + Path.GetFileNameWithoutExtension(sheet.Uri.ToString()));
            foreach (var fragment in fragments)
                indexer.AddFragment(XmlFragment.Create(RangeReference.Parse(sheet, fragment), indexer.IdGenerator.ReservePartName(), new StringBuilder()));
            var builder = new SheetBuilder(indexer, new PartIndex(), CancellationToken.None);
            var none = new PackagePart[0];
            // The sheet is the only document; the seven other part lists are empty.
            builder.Populate(new List<PartDocument> { new PartDocument(sheet) }, none, none, none, none, none, none, none);
            return builder;
        }

        /// <summary>
        /// letters picks AppendOffsetReference, which the tests show moving columns; otherwise
        /// AppendReference moves rows. Both take the same offset.
        /// </summary>
        private static string Shifted(string reference, int offset, bool letters)
        {
            var b = new StringBuilder();
            var r = RangeReference.Parse(null, reference);
            if (letters) r.AppendOffsetReference(offset, b); else r.AppendReference(offset, b);
            return b.ToString();
        }

        [Fact]
        public void CellReferencesParseAndWriteBack()
        {
            // Each form writes back unchanged: anchors, whole columns, whole rows, mixed anchoring
            // and the last cell of a sheet.
            foreach (var s in new[] { "B3", "AB12", "$A$1:$C$7", "A:C", "$3:$7", "A$3:$B5", "XFD1048576" })
                Assert.Equal(s, Text(RangeReference.Parse(null, s)));
            // Column indexes are zero-based: 26 is AA and 702 is AAA, and 20000 lies past ZZZ yet
            // still gives ZZZ.
            Assert.Equal(new[] { "A", "Z", "AA", "ZZ", "AAA", "ZZZ", "ZZZ" }, new[] { 0, 25, 26, 701, 702, 18277, 20000 }.Select(RangeReference.ColumnNameAt));
            // The inverse mapping: AB is 26 + 1 = 27.
            Assert.Equal(new[] { 27, 702, 16383 }, new[] { "AB", "AAA", "XFD" }.Select(RangeReference.ColumnIndex));
            var cell = RangeReference.ParseCell("AB12");
            // The row keeps its written number while the column is zero-based.
            Assert.Equal((12, 27), (cell.Row, cell.Column));
            cell = RangeReference.TryParseCell("XFD1048576").Value;
            Assert.Equal((1048576, 16383), (cell.Row, cell.Column));
            // Digits before letters make TryParseCell return null rather than throw.
            Assert.Null(RangeReference.TryParseCell("1A"));
            // Assert.Throws matches the exact type, so three parts and a trailing "$" are told
            // apart even though one exception derives from the other.
            Assert.Throws<ArgumentOutOfRangeException>(() => RangeReference.Parse(null, "A1:B2:C3"));
            Assert.Throws<ArgumentException>(() => RangeReference.Parse(null, "A$"));
            var sheet = Part("s1");
            var other = Part("s2");
            Func<string, PackagePart> find = n => n == "My Sheet" ? other : null;
            // The quoted sheet name is resolved through find, and the reference keeps only its
            // cell part.
            var qualified = RangeReference.ParseQualified(find, sheet, "'My Sheet'!A1:B2");
            Assert.Equal((other, "A1:B2"), (qualified.SheetPart, Text(qualified)));
            // An empty sheet name before "!" falls back to the current sheet.
            Assert.Same(sheet, RangeReference.ParseQualified(find, sheet, "!C4").SheetPart);
            // Invalid input gives null here instead of the exceptions Parse throws.
            Assert.Null(RangeReference.ParseQualified(find, sheet, "A1:B2:C3"));
            Assert.Null(RangeReference.ParseQualified(find, sheet, "A1:1A"));
            // Unescape strips the quotes from the sheet name and gives null when there is no
            // sheet.
            Assert.Equal(new[] { "My Sheet", "Sheet1", null }, new[] { "'My Sheet'!A1", "Sheet1!A1:B2", "A1" }.Select(XmlFragment.Unescape));
        }

        [Fact]
        public void ReferencesShiftOnlyTheirUnanchoredParts()
        {
            // Shifting by 2 moves only unanchored rows: "A$2:B5" keeps its anchored start, "3:7"
            // becomes "5:9", and whole columns stay.
            Assert.Equal(new[] { "B5", "$A$2", "B$3", "A$2:B7", "A:C", "5:9" }, new[] { "B3", "$A$2", "B$3", "A$2:B5", "A:C", "3:7" }.Select(s => Shifted(s, 2, false)));
            // Shifting by 1 moves columns: "A:C" becomes "B:D" while whole rows stay.
            Assert.Equal(new[] { "C3", "C3:D4", "3:7", "B:D" }, new[] { "B3", "B3:C4", "3:7", "A:C" }.Select(s => Shifted(s, 1, true)));
            var r = RangeReference.Parse(null, "B3:C4");
            // Both shifts return new references; r is still B3:C4 afterwards, as the next step
            // shows.
            Assert.Equal(("D3:E4", "B4:C5"), (Text(r.ShiftColumns(2)), Text(r.ShiftRows(1))));
            r.ExtendToLastRow(5);
            Assert.Equal("B3:C8", Text(r));
            // ResizeBy grows the end by one column and one row, D9 from C8; ExtendDown then moves
            // both ends down, and MoveBy moves both ends right.
            r.ResizeBy(1, 1);
            Assert.Equal("B3:D9", Text(r));
            r.ExtendDown(2);
            Assert.Equal("B5:D11", Text(r));
            r.MoveBy(1);
            Assert.Equal("C5:E11", Text(r));
            var last = RangeReference.Parse(null, "A1048570");
            // 1048570 + 10 would pass the last sheet row, so the end stops at 1048576.
            last.ExtendDown(10);
            Assert.Equal("A1048576", Text(last));
            var parts = new[] { "B3:C4", "A5:A6", "D1:D2" }.Select(s => RangeReference.Parse(null, s)).ToList();
            // The union bounds every part: columns A to D and rows 1 to 6.
            Assert.Equal("A1:D6", Text(RangeReference.Union(parts, false, false)));
            parts.Add(RangeReference.Parse(null, "A:F"));
            // The whole-column part adds row 0 to the minimum, so the start reads A0; with the
            // first flag set the end runs to the last row.
            Assert.Equal("A0:F6", Text(RangeReference.Union(parts, false, false)));
            Assert.Equal("A0:F1048576", Text(RangeReference.Union(parts, true, false)));
        }

        [Fact]
        public void RangeRelationsDecideWhatMovesOnInsert()
        {
            var p = Part("s1");
            var q = Part("s2");
            Func<string, RangeReference> at = s => RangeReference.Parse(p, s);
            var range = at("B3:D5");
            // C4 lies inside the columns B to D and counts; C4:E4 runs past D, and a cell on sheet
            // q never matches.
            Assert.Equal(new[] { true, false, false }, new[] { at("C4"), at("C4:E4"), RangeReference.Parse(q, "C4") }.Select(r => r.IsBefore(range)));
            Assert.Equal(new[] { true, false, false }, new[] { at("A1:B3"), at("A1:A9"), at("C6") }.Select(r => r.IsAfter(range)));
            // C7 is below the range within its columns; C2 is above it and F7 is outside its
            // columns.
            Assert.Equal(new[] { true, false, false }, new[] { at("C7"), at("C2"), at("F7") }.Select(r => r.OverlapsRows(range)));
            // F4 shares rows 3 to 5; F9 does not.
            Assert.Equal(new[] { true, false }, new[] { at("F4"), at("F9") }.Select(r => r.CoversColumns(range)));
            // Equality ignores anchors and the hash codes agree; the same text on another sheet is
            // unequal.
            Assert.True(range.Equals(at("$B$3:$D$5")) && range.GetHashCode() == at("$B$3:$D$5").GetHashCode());
            Assert.False(range.Equals(RangeReference.Parse(q, "B3:D5")));
            Assert.Equal((true, false), (range.ContainsCell(RangeReference.CellPart.Parse("C4")), range.ContainsCell(RangeReference.CellPart.Parse("E4"))));
            // Only the first argument changes between the two positions, and row 6 falls past row
            // 5.
            Assert.Equal((true, false), (new RangeReference.CellPosition(4, 2).Intersects(range), new RangeReference.CellPosition(6, 2).Intersects(range)));
        }

        [Fact]
        public void FormulaReferencesFollowInsertedAndCopiedRows()
        {
            var sheet = Part("sheet");
            var data = Part("data");
            var copy = Part("copy");
            // Maps each part's URI to the sheet name the formulas use.
            Func<Uri, string> names = u => u == data.Uri ? "Data" : u == copy.Uri ? "Data2" : "Sheet1";
            // The resolver knows only the sheet "Data", and "Rate" is the only defined name.
            Func<string, FieldTemplate> field = f => new FieldTemplate(new XElement("c", new XElement("f", f)).Element("f"), f,
                n => n == "Data" ? data : null, names, sheet, n => n == "Rate", new StringBuilder());
            var inserted = field("SUM(A1:A3)*10+B5-Data!C2/Rate");
            // The data-to-copy mapping renames Data!C2 to Data2!C2, and Rate becomes its value
            // 0.2; references on the own sheet stay as written.
            Assert.Equal("SUM(A1:A3)*10+Data2!C2-0.2", field("SUM(A1:A3)*10+Data!C2-Rate").RenderWithMappings(
                new Dictionary<PackagePart, PackagePart> { { data, copy } }, new Dictionary<string, string> { { "Rate", "0.2" } }, new Dictionary<string, string>()));
            // Inserting 4 rows at A2:C3 moves A3 to A7 and B5 to B9, leaves A1 in place and leaves
            // Data!C2 alone because it points to another sheet.
            inserted.UpdateTargets(RangeReference.Parse(sheet, "A2:C3"), 4);
            Assert.Equal("SUM(A1:A7)*10+B9-Data!C2/Rate", inserted.BuildText());
            // A formula with no segment takes its kind from its cell, as a segment does.
            var error = new XElement("c", new XAttribute(XmlNames.KindAttribute, StringTable.GetString(28382)), new XElement("f", "A1"));
            Assert.True(new FieldTemplate(error.Element("f"), "A1", n => null, names, sheet, n => false, new StringBuilder()).IsChanged());
            var copied = field("A2*$B$2+SUM(A2:C2)+$D$1&\"x+A2\"-1E+5");
            // One row down: A2 becomes A3, the anchored cells stay, and the quoted text and the
            // number 1E+5 are not read as references.
            Assert.Equal("A3*$B$2+SUM(A3:C3)+$D$1&\"x+A2\"-1E+5", copied.RenderPart(RangeReference.Parse(sheet, "A2:C2"), 1, null));
        }

        [Fact]
        public void ChartFormulasFollowRowsAndSheetRenames()
        {
            var sheet = Part("sheet");
            var other = Part("other");
            // Wraps a formula in the two nested chart elements that GetFormulaElements reads.
            Func<string, XElement> series = f => new XElement(XmlNames.XmlName39, new XElement(XmlNames.XmlName41, f));
            // Two series point at Sheet1 and one at Other, and the external data text also names
            // Other.
            var chart = Part("chart", new XElement(XmlNames.ExternalData, new XElement(XmlNames.XmlName46, "[1]Other!$A$1")),
                new XElement(XmlNames.XmlName42, series("Sheet1!$A$1:$A$3"), series("Other!$B$1:$B$2"), series("Sheet1!$C$9")));
            var rewriter = ChartFormulaRewriter.Create(chart, new[] { sheet, other }, u => u == sheet.Uri ? "Sheet1" : "Other", new StringBuilder());
            // These calls move Sheet1!A1:A3 to A6:A8 and stretch C9 to C9:C11; the series on Other
            // is untouched.
            rewriter.ExtendRows(sheet, RangeReference.Parse(sheet, "A1:B2"), 1, 1048576, 5);
            rewriter.ExtendFollowing(sheet, RangeReference.Parse(sheet, "C8:C9"), 3);
            // The rename reaches both the series formula and the external data text.
            rewriter.RenameSheet("Other", "Renamed");
            rewriter.Save(CancellationToken.None);
            // The expected text is built with AppendFullName, so it carries the same anchors the
            // rewriter writes.
            Func<string, string, string> full = (s, r) => { var b = new StringBuilder(s); RangeReference.Parse(null, r).AppendFullName(b); return b.ToString(); };
            var saved = PackageHelper.LoadDocument(chart);
            Assert.Equal(new[] { full("Sheet1", "A6:A8"), full("Renamed", "B1:B2"), full("Sheet1", "C9:C11") }, ChartFormulaRewriter.GetFormulaElements(saved).Select(e => e.Value));
            Assert.Equal("[1]Renamed!$A$1", saved.Root.Element(XmlNames.ExternalData).Value);
        }

        [Fact]
        public void SharedStringCellsTakeReplacedValues()
        {
            Func<string, XElement> item = s => new XElement(XmlNames.StringItem, new XElement(XmlNames.Text, s));
            // Index 0 is "TAG", index 1 is "Total: TAG", and the count attribute says 2.
            var part = Part("sst", new XAttribute(StringTable.jbq(29126), "2"), item("TAG"), item("Total: TAG"));
            var table = new SharedStringTable(_ => new[] { part }, CancellationToken.None);
            // A null value gives a bare cell with neither kind nor value.
            Func<string, PartBuilder.SegmentEntry> cell = v => new PartBuilder.SegmentEntry(null, new XElement("c",
                v == null ? null : new XAttribute(XmlNames.KindAttribute, "s"), v == null ? null : new XElement(XmlNames.Value, v)), 0, 1);
            var number = cell("0");
            // A number replacing a whole-tag string turns the cell into a plain number with no
            // kind.
            table.SetCellValue(number, "TAG", 5);
            Assert.Equal(("5", (string)null), (number.ValueElement.Value, number.Kind));
            var first = cell("1");
            var second = cell("1");
            table.SetCellValue(first, "TAG", "42 units");
            // The second identical text reuses index 2 instead of adding another entry.
            table.SetCellValue(second, "TAG", "42 units");
            Assert.Equal(("2", "2"), (first.ValueElement.Value, second.ValueElement.Value));
            var cleared = cell("0");
            // An empty replacement of a whole-tag string clears both kind and value.
            table.SetCellValue(cleared, "TAG", "");
            Assert.True(cleared.Kind == null && cleared.ValueElement == null);
            var whole = cell("0");
            table.SetCellValue(whole, "TAG", "new");
            Assert.Equal("3", whole.ValueElement.Value);
            var plain = cell(null);
            // The exact text already exists at index 2, so no entry is added.
            table.SetCellStringValue(plain, "Total: 42 units");
            Assert.Equal("2", plain.ValueElement.Value);
            var removed = cell("1");
            // Removing the tag from "Total: TAG" leaves "Total: " as a formula and drops the
            // value.
            table.RemoveCellValue(removed, "TAG");
            Assert.Equal(("Total: ", (XElement)null), (removed.FormulaElement.Value, removed.ValueElement));
            // Dispose writes the table back: four items in insertion order, with the count updated
            // to 4.
            table.Dispose();
            var root = PackageHelper.LoadDocument(part).Root;
            Assert.Equal("4", root.Attribute(StringTable.jbq(29126)).Value);
            Assert.Equal(new[] { "TAG", "Total: TAG", "Total: 42 units", "new" }, root.Elements(XmlNames.StringItem).Select(e => e.Value));
            // Without the count attribute new entries still follow the loaded ones, and a single
            // run reads back as plain text.
            var uncounted = new SharedStringTable(_ => new[] { Part("sst2", item("A"), item("B")) }, CancellationToken.None);
            var rich = cell(null);
            // The two loaded items take indexes 0 and 1, so the new run goes to 2.
            uncounted.AddNewString(rich, new[] { new XElement(XmlNames.Text, "R") });
            Assert.Equal(("2", "R"), (rich.ValueElement.Value, uncounted.ResolveCellValue(rich)));
            // An escape and its closing underscore decode to one character.
            var escape = StringTable.jbq(29204) + "_";
            var escaped = new PartBuilder.SegmentEntry(null, new XElement("c", new XElement(XmlNames.Value, StringTable.jbq(29152) + escape + escape)), 0, 1);
            // The expected length is the prefix plus one character for each escape.
            Assert.Equal(StringTable.jbq(29152).Length + 2, uncounted.ResolveCellValue(escaped).Length);
        }

        [Fact]
        public void NamedRangeIndexStretchesCopiesAndPrunes()
        {
            Func<string, XElement> entry = r => new XElement(XmlNames.XmlName54, new XAttribute(StringTable.jbq(4474), r));
            // Two entries with the count attribute 2: C10:E10 and A2:C3.
            var part = Part("sheet", new XElement(XmlNames.XmlName53, new XAttribute(StringTable.jbq(4460), 2), entry("C10:E10"), entry("A2:C3")));
            var document = new PartDocument(part);
            var container = document.Document.Root.Element(XmlNames.XmlName53);
            Func<string[]> refs = () => container.Elements().Select(e => e.Attribute(StringTable.jbq(4474)).Value).ToArray();
            var index = new PartIndex();
            index.LoadDocuments(new[] { document });
            // With no other ranges, B1 stretches across columns A to E, the span of the indexed
            // entries.
            Assert.Equal("A1:E1", Text(RangeReference.Parse(part, "B1").BoundWith(new List<RangeReference>(), index)));
            // A2:C3 moves down to A5:C6, while C10:E10 is unaffected.
            index.UpdateMatching(RangeReference.Parse(part, "A1:F1"), 2, 5, 3);
            Assert.Equal(new[] { "C10:E10", "A5:C6" }, refs());
            // The entry matching A5:C6 is copied 4 columns right as E5:G6 and appended.
            index.DuplicateEntries(index.FindMatchingEntries(RangeReference.Parse(part, "A5:C6"), document.Document), 4, 0);
            Assert.Equal(new[] { "C10:E10", "A5:C6", "E5:G6" }, refs());
            // Entries inside A1:Z9 go away and C10:E10 stays; WriteCounts then rewrites the count
            // as 1.
            index.PruneStaleEntries(RangeReference.Parse(part, "A1:Z9"));
            index.WriteCounts();
            Assert.Equal(new[] { "C10:E10" }, refs());
            Assert.Equal("1", container.Attribute(StringTable.jbq(4460)).Value);
        }

        [Fact]
        public void SplitResizeFindsTheTagsByTheirKey()
        {
            // Built without its constructor: the tag map, sections, fragments and options Resize reads.
            var renderer = (TemplateRenderer)RuntimeHelpers.GetUninitializedObject(typeof(TemplateRenderer));
            // Keyed by each tag's Extra value, which Resize looks up.
            var map = new Dictionary<string, SlidingBuffer<DocumentPartWriter>>();
            var options = Activator.CreateInstance(typeof(ChangeLog).GetNestedType("NullNode", BindingFlags.NonPublic));
            // For ProcessPart also the sheets, the part's index, the shared strings and a tag pattern.
            var sheetPart = Part("sheet", new XElement(XmlNames.SheetData, Row(1, "[t]C1", "[t]D1")));
            var sheets = Sheets(sheetPart);
            var source = (ImagePackageWriter)RuntimeHelpers.GetUninitializedObject(typeof(ImagePackageWriter));
            // The sheet gets part index 0, with no replacements and an empty tag cache.
            foreach (var (field, value) in new (string, object)[] { ("PartIndexes", new Dictionary<PackagePart, int> { { sheetPart, 0 } }), ("Replacements", new KeyValuePair<string, string>[0]), ("TagCache", new Dictionary<string, TemplateTag[]>()) })
                Set(source, field, value);
            foreach (var (field, value) in new (string, object)[] { ("TagMap", map), ("Sections", new List<DocumentPartWriter>()), ("Fragments", new PackageIndexer.PartSection[0]), ("Options", options),
                ("Binder", sheets), ("Source", source), ("Nodes", new List<XElement>()), ("Parser", new SharedStringTable(_ => new PackagePart[0], CancellationToken.None)), ("Pattern", new Regex(@"\[(\w+)\]()")) })
                typeof(TemplateRenderer).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(renderer, value);
            // One writer per tag "[a]" and "[b]", each on its own part, with its Extra value as
            // the key.
            var writers = new[] { "a", "b" }.Select(n => new DocumentPartWriter(new XElement("v"), null, new TemplateTag("[" + n + "]", ']', 0, "[[" + n + "]]", n, new string[0]), Part(n), null, null, null)).ToArray();
            foreach (var writer in writers)
                (map[writer.Source.Extra] = new SlidingBuffer<DocumentPartWriter>()).InsertSorted(writer, w => false);
            // Tags in two parts are split: both get one new label.
            Assert.True(renderer.Resize(new[] { "a", "b" }, 1));
            Assert.True(writers.All(w => w.IsExtended) && writers[0].Label == writers[1].Label);
            // A copied block A1:B1 binds no tag of the cells after it on its row.
            var block = new SheetBuilder.SheetChunk(sheets, null, false, false, RangeReference.Parse(sheetPart, "A1:B1"), null, null, null, null);
            // ProcessPart is private, so it is called through reflection; 0 means no tag was
            // bound.
            Assert.Equal(0, typeof(TemplateRenderer).GetMethod("ProcessPart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(renderer, new object[] { sheetPart, null, null, block }));
        }

        [Fact]
        public void GetMetadataListsEachFragmentNameOnce()
        {
            // Two text fragments hold the tag t with the argument x.
            var pattern = new Regex(@"\[(t)(.*?)\]");
            // Each fragment is a text part with one line that the pattern's second group captures
            // from "t" up to "]".
            Func<string, PackageIndexer.PartSection> fragment = name =>
            {
                var part = package.CreatePart(new Uri("/" + name + ".txt", UriKind.Relative), "text/plain");
                using (var writer = new StreamWriter(part.GetStream())) writer.Write("[t" + StringTable.jbq(47510) + "x]\n");
                return new PackageIndexer.PartSection(part, null, pattern, CancellationToken.None, 0, 0, null);
            };
            var renderer = (TemplateRenderer)RuntimeHelpers.GetUninitializedObject(typeof(TemplateRenderer));
            // The tag map is empty, so the names can come only from the fragments.
            Set(renderer, "TagMap", new Dictionary<string, SlidingBuffer<DocumentPartWriter>>());
            Set(renderer, "Fragments", new[] { fragment("f1"), fragment("f2") });
            // Both fragments hold the same argument, and it is listed once.
            Assert.Equal(new[] { "x" }, renderer.GetMetadata("t", true));
        }

        [Fact]
        public void SheetRenameRefusesANameTakenInOtherLetterCase()
        {
            // The new name is the value plus what follows the end marker's first two characters.
            var tail = StringTable.jbq(50662).Substring(2);
            var setter = Activator.CreateInstance(typeof(TemplateRenderer).GetNestedType("AttributeValueSetter", BindingFlags.NonPublic));
            // The book already has a sheet named "DATA" plus the tail.
            Set(setter, "sheet", Indexer("book", "Sheet1", "DATA" + tail));
            Set(setter, "attribute", new XAttribute("name", StringTable.jbq(8) + StringTable.jbq(50662)));
            // Invoke wraps the thrown exception in TargetInvocationException; the inner
            // ArgumentException carries the message.
            var error = Assert.Throws<TargetInvocationException>(() => setter.GetType().GetMethod("SetAttributeValue").Invoke(setter, new object[] { "Data" }));
            // "Data" plus the tail differs from the taken name only in letter case, and it is
            // still refused.
            Assert.Equal(StringTable.jbq(50786) + "Data" + tail, Assert.IsType<ArgumentException>(error.InnerException).Message);
        }

        [Fact]
        public void RepeatedRangesMoveAndHideWhatTheyCover()
        {
            var none = new XmlFragment[0];
            var writers = new List<DocumentPartWriter>();
            // Rows repeated down: the two overlapping fragments below form one block, so C4 moves with A4.
            var down = Part("down", new XElement(XmlNames.SheetData, Row(1, "A1"), Row(4, "A4", "C4")));
            // A3:B4 and A4:C5 overlap on row 4, so together they form one block.
            var sheets = Sheets(down, "A3:B4", "A4:C5");
            sheets.BuildChunks(writers, 3, RangeReference.Parse(down, "A1"), null, none, none);
            // Row 1 is repeated into rows 2 and 3, and the original row 4 moves to row 6.
            Assert.Equal("1:A1 2:A1 3:A1 6:A4,C4", Rows(sheets.GetSheet(down)));
            // A sheet with no rows is repeated too.
            var empty = Part("empty", new XElement(XmlNames.SheetData));
            // Even with no rows, one chunk A2:B2 is built just below A1:B1.
            Assert.Equal("A2:B2", Text(Assert.Single(Sheets(empty).BuildChunks(writers, 2, RangeReference.Parse(empty, "A1:B1"), null, none, none)).Range));
            // Repeated across after a row insert moved the fragment B2:B3 to B3:B4: A2 is not widened.
            var across = Part("across", new XElement(XmlNames.SheetData, Row(1, "A1"), Row(5, "A5")));
            sheets = Sheets(across, "B2:B3");
            sheets.BuildChunks(writers, 2, RangeReference.Parse(across, "A1:B1"), null, none, none);
            Assert.Equal("B2", Text(Assert.Single(sheets.SplitIntoSheets(writers, sheets.GetSheet(across), RangeReference.Parse(across, "A2"), 2)).Range));
            // Removing columns A:E hides the column definition 2-3 inside them.
            Func<int, int, XElement> col = (min, max) => new XElement("col", new XAttribute("min", min), new XAttribute("max", max));
            // Columns A to E are 1 to 5, so 2-3 lies inside them and 5-9 crosses the edge.
            var removed = Part("removed", new XElement(XmlNames.SheetData, Row(1, "A1")), new XElement(XmlNames.Columns, col(2, 3), col(5, 9)));
            sheets = Sheets(removed);
            sheets.SplitIntoSheets(writers, sheets.GetSheet(removed), RangeReference.Parse(removed, "A1:E1"), 0);
            var cols = sheets.GetSheet(removed).Source.Document.Root.Element(XmlNames.Columns).Elements();
            // 5-9 is split at 5: only 5-5 gets the attribute, and 6-9 stays without it.
            Assert.Equal(new[] { "2-3:1", "5-5:1", "6-9:" }, cols.Select(c => c.Attribute("min").Value + "-" + c.Attribute("max").Value + ":" + (string)c.Attribute(XmlNames.XmlName25)));
            // A flagged column definition 3-4 lies inside the span of indexes 0-5.
            var flagged = new XDocument(new XElement("r", new XElement(XmlNames.Columns, new XElement("col", new XAttribute(StringTable.jbq(14226), 3), new XAttribute(StringTable.jbq(14216), 4), new XAttribute(XmlNames.XmlName23, "x"))), new XElement("v"))).Root;
            // The definition spans 3 to 4, which lies within 0 to 5.
            Assert.True(new DocumentPartWriter(flagged.Element("v"), null, new TemplateTag("[t]", ']', 0, "[[t]]", "t", new string[0]), null, null, null, null).TryGetSpan(0, 5));
        }

        [Fact]
        public void DocumentWithAnotherRootIsInlinedOnce()
        {
            var part = Part("sst");
            var table = new SharedStringTable(_ => new[] { part }, CancellationToken.None);
            var value = new XElement(XmlNames.Value, "[[t]]");
            var cell = new XElement("c", value);
            // The writer fills the tag in a shared string cell of the table just created, which
            // has no strings yet.
            var writer = new DocumentPartWriter(value, null, new TemplateTag("[t]", ']', 0, "[[t]]", "t", new string[0]), part, table, null, null);
            writer.Materialize(new XDocument(new XElement("r", "X")), null);
            // The cell now points at a new rich-text shared string; a second fill of the tag is refused.
            Assert.Equal(("0", StringTable.jbq(10280)), (value.Value, (string)cell.Attribute(XmlNames.KindAttribute)));
            Assert.Equal("X", table.ResolveCellValue(new PartBuilder.SegmentEntry(null, cell, 0, 1)));
            // Filling the same tag a second time throws.
            Assert.Throws<ArgumentException>(() => writer.Materialize(new XDocument(new XElement("r", "Y")), null));
        }
    }
}
