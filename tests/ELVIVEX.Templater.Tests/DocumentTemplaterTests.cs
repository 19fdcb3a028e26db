using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Templating;
using Xunit;
using X = Templating.WordXmlNames;

namespace ELVIVEX.Templater.Tests
{
    // The word-processing processor stops in TemplateBuilder's constructor under the stand-in string
    // table, so these reach the rules below it: the builder is made without its constructor and
    // given only what the rules read: the numbering reader and the changed-table set (for Resize,
    // also the main part, its body and the custom-part map).
    public class DocumentTemplaterTests
    {
        static XElement E(XName name, params object[] content) { return new XElement(name, content); }
        static XAttribute V(object value) { return new XAttribute(X.Val, value); }
        static XElement P(XElement properties, string text = null) { return E(X.Paragraph, properties, text == null ? null : E(X.Run, E(X.Text, text))); }
        static XElement Num(object level, object numId) { return E(X.ParagraphProperties, E(X.NumberingProperties, E(X.LevelIndex, V(level)), E(X.NumId, V(numId)))); }
        static XElement Cell(int width, string text) { return E(X.Cell, E(X.CellProperties, E(X.CellWidth, new XAttribute(X.Width, width))), P(null, text)); }
        static string[] Texts(XElement row) { return row.Elements(X.Cell).Select(c => c.Value).ToArray(); }
        static string Span(XElement cell) { var s = cell.Element(X.CellProperties).Element(X.GridSpan); return s == null ? null : s.Attribute(X.Val).Value; }

        static PartDocument Part(Package package, string name, XElement root)
        {
            var part = package.CreatePart(new System.Uri("/" + name + ".xml", System.UriKind.Relative), "application/xml");
            using (var stream = part.GetStream()) new XDocument(root).Save(stream);
            return new PartDocument(part);
        }

        static TemplateBuilder Builder()
        {
            var numbering = new NumberingResolver(null, new PartDocument[0], CancellationToken.None);
            var builder = (TemplateBuilder)RuntimeHelpers.GetUninitializedObject(typeof(TemplateBuilder));
            typeof(TemplateBuilder).GetField("Numbering", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(builder, numbering);
            typeof(TemplateBuilder).GetField("changedElements", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(builder, new HashSet<XElement>());
            return builder;
        }

        // A tag "[[t]]" with the given names and options, rendered from the text element holding it.
        static DocumentTemplate Tag(XElement text, TemplateBuilder builder, string[] names, params string[] options)
        {
            var tag = new TemplateTag("[t]", ']', 0, "[[t]]", "t", options);
            return DocumentTemplate.Create(tag, new List<ElementRef> { new ElementRef(text, text.Value) }, null, names, builder, new StringBuilder());
        }

        [Fact]
        public void NumberingReadsStylesAndRenumbersCopiedLists()
        {
            var package = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);
            var styles = Part(package, "styles", E("styles",
                E(X.Style, new XAttribute(X.StyleId, "A"), Num(2, 5), E(X.BasedOn, V(StringTable.jbq(12324)))),
                E(X.Style, new XAttribute(X.StyleId, "B"), E(X.ParagraphProperties, E(X.NumberingProperties)), E(X.BasedOn, V("A"))),
                E(X.Style, new XAttribute(X.StyleId, "C"), Num(1, 5), E(X.BasedOn, V("unknown"))),
                E(X.Style, new XAttribute(X.StyleId, "D"), E(X.ParagraphProperties, E(X.NumberingProperties, E(X.LevelIndex, V(1)))), E(X.BasedOn, V(StringTable.jbq(12324))))));
            var numbering = Part(package, "numbering", E("numbering",
                E(X.AbstractNumbering, new XAttribute(X.AbstractNumId, 3), E(X.Nsid, V("0000000A"))),
                E(X.NumberingInstance, new XAttribute(X.NumId, 5), E(X.AbstractNumId, V(3))),
                E(X.NumberingInstance, new XAttribute(X.NumId, 7), E(X.AbstractNumId, V(3)))));
            var resolver = new NumberingResolver(numbering, new[] { styles }, CancellationToken.None);
            // B inherits A's list and level; C's base is unknown, so C is not a list style.
            var byStyle = P(E(X.ParagraphProperties, E(X.ParagraphStyle, V("B"))));
            Assert.True(resolver.HasKnownNumbering(byStyle) && resolver.IsStyleLinked(byStyle));
            Assert.Equal(2, resolver.ResolveLevel(byStyle));
            Assert.Equal("5", resolver.ResolveNumId(byStyle));
            Assert.False(resolver.HasKnownNumbering(P(E(X.ParagraphProperties, E(X.ParagraphStyle, V("C"))))));
            // Direct numbering wins over the style's.
            var direct = Num(1, 7);
            direct.Add(E(X.ParagraphStyle, V("B")));
            var p1 = P(direct);
            Assert.Equal(1, resolver.ResolveLevel(p1));
            Assert.Equal("7", resolver.ResolveNumId(p1));
            // A style giving only a level names no list, so renumbering passes its paragraphs by.
            var levelOnly = P(E(X.ParagraphProperties, E(X.ParagraphStyle, V("D"))));
            // Copies get new lists: one per old list (max id 7 + 1, + 2), sharing one copied definition.
            XElement p2 = P(Num(0, 5)), p3 = P(Num(0, 5)), p4 = P(Num(0, 7));
            resolver.RenumberElements(new List<XElement> { p1, p2, levelOnly, p3, p4 }, true);
            Assert.Equal(new[] { "8", "9", "9", "8" }, new[] { p1, p2, p3, p4 }.Select(resolver.GetNumId));
            var root = numbering.Document.Root;
            Assert.Equal(new[] { "5", "7", "8", "9" }, root.Elements(X.NumberingInstance).Select(n => n.Attribute(X.NumId).Value));
            Assert.Equal(new[] { "3", "3", "4", "4" }, root.Elements(X.NumberingInstance).Select(n => n.Element(X.AbstractNumId).Attribute(X.Val).Value));
            Assert.Equal(new[] { "3", "4" }, root.Elements(X.AbstractNumbering).Select(n => n.Attribute(X.AbstractNumId).Value));
        }

        [Fact]
        public void LayoutNodeFindsListRunAndBinding()
        {
            // Walking back from the tag's item over items at its level or deeper; a shallower one stops it.
            var tagged = P(Num(1, 5), "[[t]]");
            XElement first = P(Num(1, 5));
            var body = E(X.Body, P(null), P(Num(1, 5)), P(Num(0, 5)), first, P(Num(2, 5)), tagged);
            new XDocument(E("document", body));
            var node = new LayoutNode(tagged.Descendants(X.Text).First(), null, null, Builder());
            Assert.True(node.IsTopLevel);
            Assert.Equal(1, node.ListLevel);
            Assert.Equal(3, node.Index);
            Assert.Same(first, node.PreviousSibling);
            Assert.Same(first, node.Container);
            Assert.Equal(new[] { PackageHelper.UniqueId(tagged) }, node.Names);
            // A bound scope gives xpath, store item id and the derived name; without a store item id nothing is bound.
            XElement text = E(X.Text, "[[t]]"), inner = E(X.XmlName62, P(null, null));
            inner.Element(X.Paragraph).Add(E(X.Run, text));
            var details = E("details", E(X.XmlName64, E(X.DataBinding, new XAttribute(X.XPath, "k"), new XAttribute(X.StoreItemId, "l"))), inner);
            var scope = E("scope", E(X.XmlName62, details));
            new XDocument(E("document", E(X.Body, scope)));
            node = new LayoutNode(text, null, null, Builder());
            Assert.Equal(new object[] { "k", "l", null, scope, details }, new object[] { node.XPath, node.StoreItemId, node.Comment, node.Scope, node.Details });
            Assert.Equal(new[] { StringTable.jbq(27702) + "kl" }, node.Names);
            details.Element(X.XmlName64).Element(X.DataBinding).Attribute(X.StoreItemId).Remove();
            Assert.Null(new LayoutNode(text, new[] { "n" }, null, Builder()).XPath);
        }

        [Fact]
        public void TableValueSplitsCellFillsRowsAndMergesNulls()
        {
            XElement template = E(X.Row, Cell(1000, "L"), Cell(1000, "[[t]]")), other = E(X.Row, Cell(1000, "x"), Cell(1000, "y"));
            var table = E(X.Table, E(X.Grid, E("col", new XAttribute(X.Width, 1000)), E("col", new XAttribute(X.Width, 1000))), template, other);
            new XDocument(E("document", E(X.Body, table)));
            var builder = Builder();
            var data = new DataTable();
            data.Columns.Add("a");
            data.Columns.Add("b");
            data.Rows.Add("a", "b");
            data.Rows.Add(null, "d");
            data.Rows.Add("e", null);
            Tag(template.Descendants(X.Text).Last(), builder, null, StringTable.Get(14174)).Render(data);
            // The tag's cell is split into one per column and the grid column with it; a null merges
            // into the cell before it (widths added, span 2) unless it is the first of its row.
            Assert.Equal(new[] { "1000", "500", "500" }, table.Element(X.Grid).Elements().Select(c => c.Attribute(X.Width).Value));
            var rows = table.Elements(X.Row).ToArray();
            Assert.Equal(new[] { new[] { "L", "a", "b" }, new[] { "L", "", "d" }, new[] { "L", "e" }, new[] { "x", "y" } }, rows.Select(Texts));
            var merged = rows[2].Elements(X.Cell).Last();
            Assert.Equal("1000", merged.Element(X.CellProperties).Element(X.CellWidth).Attribute(X.Width).Value);
            Assert.Equal("2", Span(merged));
            // On finishing, cells of the changed table get spans over the split grid.
            typeof(TemplateBuilder).GetMethod("FixGridSpans", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(builder, new object[] { table });
            Assert.Equal(new string[] { null, "2" }, rows[3].Elements(X.Cell).Select(Span));
            Assert.Equal(new string[] { null, null, null }, rows[0].Elements(X.Cell).Select(Span));
            // An earlier cell without a width leaves the tag's cell unsplit, and the value is written as text.
            var row = E(X.Row, E(X.Cell, P(null, "x")), Cell(1000, "[[t]]"));
            new XDocument(E("document", E(X.Body, E(X.Table, E(X.Grid, E("col", new XAttribute(X.Width, 1000))), row))));
            Tag(row.Descendants(X.Text).Last(), Builder(), null).Render(new object[,] { { "a", "b" } });
            Assert.Equal(new[] { "x", "System.Object[,]" }, Texts(row));
        }

        [Fact]
        public void NullsSpanDownAndEmptyTagMergesItsCell()
        {
            XElement head = E(X.Row, Cell(1000, "h")), template = E(X.Row, Cell(1000, "[[t]]"));
            var table = E(X.Table, E(X.Grid, E("col", new XAttribute(X.Width, 1000))), head, template);
            new XDocument(E("document", E(X.Body, table)));
            Tag(template.Descendants(X.Text).First(), Builder(), null, StringTable.Get(18890)).Render(new object[,] { { "a" }, { null }, { null } });
            // The first null restarts a vertical merge on the cell above, later ones continue it.
            var marks = table.Elements(X.Row).Select(r => r.Descendants(X.VerticalMerge).Select(m => (string)m.Attribute(X.Val) ?? "").SingleOrDefault());
            Assert.Equal(new string[] { null, StringTable.Get(26996), "", "" }, marks);
            // A null for the tag itself empties it and, with the merge option, joins its cell to the previous one.
            var row = E(X.Row, Cell(300, "l"), Cell(200, "[[t]]"));
            new XDocument(E("document", E(X.Body, E(X.Table, E(X.Grid), row))));
            Tag(row.Descendants(X.Text).Last(), Builder(), null, StringTable.Get(14174)).Render(null);
            Assert.Equal(new[] { "l" }, Texts(row));
            Assert.Equal("500", row.Element(X.Cell).Element(X.CellProperties).Element(X.CellWidth).Attribute(X.Width).Value);
        }

        [Fact]
        public void ResizeToNoneRemovesAWholeBlock()
        {
            // Built without its constructor: the builder's main part and body, and the tag map Resize reads.
            var package = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);
            var section = P(E(X.ParagraphProperties, E(X.SectionProperties)));
            var main = Part(package, "document", E("document", E(X.Body, P(null, "a"), section, P(null, "[[t]]"), P(null, "b"), section, E(X.SectionProperties))));
            var builder = Builder();
            foreach (var (field, value) in new (string, object)[] { ("MainPart", main), ("BodyElement", main.Document.Root.Element(X.Body)), ("customParts", null) })
            {
                var info = typeof(TemplateBuilder).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
                info.SetValue(builder, value ?? System.Activator.CreateInstance(info.FieldType));
            }
            var text = main.Document.Descendants(X.Text).Single(t => t.Value == "[[t]]");
            var tag = DocumentTemplate.Create(new TemplateTag("[t]", ']', 0, "[[t]]", "t", new[] { StringTable.jbq(15200) }), new List<ElementRef> { new ElementRef(text, text.Value) }, main.Part, null, builder, new StringBuilder());
            var map = new Dictionary<string, SlidingBuffer<DocumentTemplate>> { { "t", new SlidingBuffer<DocumentTemplate>() } };
            map["t"].InsertSorted(tag, t => false);
            var templater = (DocumentTemplater)RuntimeHelpers.GetUninitializedObject(typeof(DocumentTemplater));
            var companion = System.Activator.CreateInstance(typeof(ChangeLog).GetNestedType("NullNode", BindingFlags.NonPublic));
            foreach (var (field, value) in new (string, object)[] { ("builder", builder), ("companion", companion), ("tagMap", map), ("selectedTags", new List<DocumentTemplate>()), ("removalBuffer", new List<XElement>()) })
                typeof(DocumentTemplater).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(templater, value);
            // A tag kept with its whole block: count 0 removes the block up to its section's end.
            Assert.True(templater.Resize(new[] { "t" }, 0));
            Assert.Equal(new[] { "a", "" }, main.Document.Root.Element(X.Body).Elements(X.Paragraph).Select(e => e.Value));
            Assert.Empty(templater.Tags);
        }

        [Fact]
        public void TailIsAddedOnceAndLeavesSharedNames()
        {
            string marker = StringTable.Get(18814);
            var text = E(X.Text, "[[t]]");
            new XDocument(E("document", E(X.Body, E(X.Paragraph, E(X.Run, text)))));
            var buffer = new SlidingBuffer<DocumentTemplate>();
            // Without a tail the marker and tail are appended; a later tail replaces it.
            var tag = Tag(text, Builder(), null, "o");
            tag.SetTail("L", buffer);
            tag.SetTail("M", buffer);
            Assert.Equal(new[] { "o", marker, "M" }, tag.keyParts);
            Assert.True(tag.HasTail() && tag.GetTail() == "M");
            // Names ending in the marker and a tail are a tail already; the shared names stay as given.
            var names = new[] { "n", marker, "L" };
            tag = Tag(text, Builder(), names, new string[0]);
            Assert.Equal("L", tag.GetTail());
            tag.SetTail("M", buffer);
            Assert.Equal(new[] { "n", marker, "M" }, tag.keyParts);
            Assert.Equal("L", names[2]);
        }
    }
}
