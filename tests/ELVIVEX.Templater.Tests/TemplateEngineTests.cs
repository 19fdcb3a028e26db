/*
 * xUnit tests that build small packages and XML trees by hand and drive the relationship cache,
 * the settings reader, the part renderer and the template and engine rules directly. Where a
 * constructor cannot run here, the object is made with RuntimeHelpers.GetUninitializedObject and
 * only the private fields a rule reads are set by reflection; private methods are invoked the same
 * way. Each test builds its own package and elements, so no state is shared between tests.
 */
using System;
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
using Level = Templating.XmlSettingsReader.SettingsLevel;

namespace ELVIVEX.Templater.Tests
{
    // The presentation processor stops in PackageTemplate's constructor under the stand-in string table
    // (its main part is found by placeholder content types), so these tests reach the rules below it.
    public class TemplateEngineTests
    {
        /// <summary>
        /// Creates a part holding "&lt;d/&gt;" and, beside it, a relationships part at
        /// "_rels/&lt;name&gt;.rels" holding the given XML. For "/ppt/a.xml", i is 4, so the
        /// relationships part is "/ppt" + "/_rels" + "/a.xml" + ".rels" = "/ppt/_rels/a.xml.rels".
        /// </summary>
        static PackagePart Part(Package p, string uri, string rels)
        {
            var part = p.CreatePart(new Uri(uri, UriKind.Relative), "application/xml");
            // Disposing the writer flushes the text into the part's stream before anything reads
            // it.
            using (var w = new StreamWriter(part.GetStream())) w.Write("<d/>");
            var i = uri.LastIndexOf('/');
            var r = p.CreatePart(new Uri(uri.Substring(0, i) + "/_rels" + uri.Substring(i) + ".rels", UriKind.Relative), "application/xml");
            using (var w = new StreamWriter(r.GetStream())) w.Write(rels);
            return part;
        }

        /// <summary>
        /// Edits go through the cache and reach the package only on SaveAll; a second cache made
        /// afterwards reads only what was written.
        /// </summary>
        [Fact]
        public void RelationshipCacheEditsSavesCopiesAndForgets()
        {
            var p = Package.Open(new MemoryStream(), FileMode.Create);
            var a = Part(p, "/ppt/a.xml", "<x><y s_21050='r1' s_21286='t' s_21034='b.xml'/><y s_21050='r3' s_21286='u' s_21034='http://e/' s_21298='s_21322'/></x>");
            var b = Part(p, "/ppt/b.xml", "<x/>");
            var cache = new RelationshipCache(CancellationToken.None);
            // Of the two relationships, only r3 carries the extra attribute, and it is the one
            // reported as External.
            Assert.Equal(TargetMode.External, cache.FindRelationship(a, "r3").TargetMode);
            Assert.Equal("r1", cache.GetRelationshipsByType(a, "t").Single().Id);
            // generated ids start at count + 1 and skip ids in use: r3 is taken, so r4
            Assert.Equal("r4", cache.AddRelationship(a, "c.xml", "t", TargetMode.Internal, null));
            // The copy is taken here, before r1 is retargeted and r3 removed, so b keeps r1 b.xml,
            // r3 and the new r4 c.xml, as the assertions after saving show.
            cache.CopyRelationships(a, b);
            cache.SetRelationshipTarget(a, "r1", "z.xml");
            Assert.Equal("z.xml", cache.FindRelationship(a, "r1").Target);
            cache.RemoveRelationship(a, "r3");
            Assert.Null(cache.FindRelationship(a, "r3"));
            // The clone takes the given id r9 and copies the type and the target already changed
            // to z.xml.
            var clone = cache.Clone(a, cache.FindRelationship(a, "r1"), "r9");
            Assert.Equal(new[] { "t", "z.xml" }, new[] { clone.Type, clone.Target });
            // This retargets b's r4 only; a's r4 still reads c.xml after saving.
            cache.SetRelationshipTarget(b, "r4", "w.xml");
            // Both parts' pending edits are written here; nothing checked below comes from the
            // first cache.
            cache.SaveAll();

            var saved = new RelationshipCache(CancellationToken.None);
            Assert.Equal(new[] { "r1 z.xml", "r4 c.xml", "r9 z.xml" }, saved.GetRelationships(a).Select(r => r.Id + " " + r.Target));
            // the copy is its own document: edits to either side stay apart
            Assert.Equal(new[] { "r1 b.xml", "r3 http://e/", "r4 w.xml" }, saved.GetRelationships(b).Select(r => r.Id + " " + r.Target));
            Assert.Equal(TargetMode.External, saved.FindRelationship(b, "r3").TargetMode);
            // a clone's id is taken too: the next generated id skips it
            saved.Clone(a, saved.FindRelationship(a, "r1"), "r5");
            // a now holds r1, r4, r9 and the clone r5, so count + 1 is 5; r5 is taken, so the
            // generated id is r6.
            Assert.Equal("r6", saved.AddRelationship(a, "d.xml", "t", TargetMode.Internal, null));
            saved.SetRelationshipTarget(a, "r4", "q.xml");
            // ForgetPart drops a's unsaved change to r4, so the next lookup reads the saved c.xml
            // rather than q.xml.
            saved.ForgetPart(a);
            Assert.Equal("c.xml", saved.FindRelationship(a, "r4").Target);
        }

        /// <summary>
        /// The reader starts at a text element and walks up through its ancestors, so each edit to
        /// the tree below changes what a newly made reader reports.
        /// </summary>
        [Fact]
        public void SettingsReaderEnablesContainersByLevelAndGroups()
        {
            XElement path, src, text, container, list;
            // The attribute value 3 on this element, which sits before the paragraph, is the only
            // 3 in the tree and is what Index reports below.
            var tag = new XElement(XmlNames2.SourceName, new XAttribute("s_976", "3"));
            new XElement("root", list = new XElement(XmlNames2.ListName,
                new XElement(XmlNames2.AttributeName, new XElement(XmlNames2.LinkName, path = new XElement(XmlNames2.PathName))),
                new XElement(XmlNames2.TextBodyName, tag, container = new XElement(XmlNames2.ParagraphName,
                    src = new XElement(XmlNames2.SourceName), text = new XElement(XmlNames2.TextName, "x")))));
            // Each call makes a fresh reader, so every assertion sees the tree as it stands after
            // the preceding edit.
            Func<Level, XmlSettingsReader> read = level => new XmlSettingsReader(text, null, null, level);
            var r = read(Level.TEXT);
            Assert.True(r.IsEnabled && r.HasNoKeys);
            Assert.Equal(3, r.Index);
            Assert.Same(container, r.Ancestor);
            // With no names given, Values holds the unique id of the enclosing paragraph, which is
            // also the Ancestor.
            Assert.Equal(new[] { container.UniqueId() }, r.Values);
            // a linked part's container is enabled only as a subtable
            Assert.False(read(Level.LINKED).IsEnabled);
            Assert.Empty(read(Level.LINKED).Values);
            // The path element's attribute decides enablement: "other" disables the container and
            // "s_1226" enables it again.
            path.SetAttributeValue("s_986", "other");
            Assert.False(read(Level.TEXT).IsEnabled);
            path.SetAttributeValue("s_986", "s_1226");
            Assert.True(read(Level.TEXT).IsEnabled);
            // An extra child under the source element disables it; adding the item element as well
            // enables it at both levels.
            src.Add(new XElement(XmlNames2.ElementName));
            Assert.False(read(Level.TEXT).IsEnabled);
            src.Add(new XElement(XmlNames2.ItemName));
            Assert.True(read(Level.TEXT).IsEnabled && read(Level.LINKED).IsEnabled);
            // Renaming the list ancestor disables the container, so the list element must keep its
            // name for anything to be enabled.
            list.Name = "other";
            Assert.False(read(Level.TEXT).IsEnabled);

            var names = new[] { "n" };
            r = new XmlSettingsReader(text, names, null, Level.TEXT);
            // Given names come back as the same array instance, and a reader with names reports
            // keys.
            Assert.Same(names, r.Values);
            Assert.False(r.HasNoKeys);

            XElement group, cell;
            var table = new XElement(XmlNames2.TableName, group = new XElement(XmlNames2.RowName, cell = new XElement(XmlNames2.TextName)));
            // Inside a table the row is the Group, the table the Item, and Values holds the row's
            // unique id.
            r = new XmlSettingsReader(cell, null, null, Level.TEXT);
            Assert.Same(group, r.Group);
            Assert.Same(table, r.Item);
            Assert.Equal(new[] { group.UniqueId() }, r.Values);
        }

        /// <summary>
        /// Builds the tag whose text is the name wrapped once more in brackets and whose key has
        /// the outer brackets trimmed: "[a]" gives "[[a]]" and key "a", while "[a\]b]" gives key
        /// "a\]b". It renders only for a non-null value, so a null value returns an unrendered
        /// renderer for the path tests.
        /// </summary>
        static PackagePartRenderer Render(string name, int position, object value, string[] path, string[] args, params XElement[] parts)
        {
            var tag = new TemplateTag(name, ']', position, "[" + name + "]", name.Trim('[', ']'), args ?? new string[0]);
            var r = PackagePartRenderer.Create(tag, parts.Select(e => new ElementRef(e, e.Value)).ToList(), null, path, Level.TEXT, new StringBuilder());
            if (value != null) r.Render(value, null);
            return r;
        }

        static XElement T(string text) { return new XElement(XmlNames2.TextName, text); }

        [Fact]
        public void RendererFindsTheTagAcrossFragments()
        {
            // the tag starts in the second fragment; the escaped delimiter does not close it
            var t = new[] { T("ab"), T("x[[a"), T("\\]b]"), T("]y") };
            // The position is the tag's start offset in the joined fragment text: "ab" and "x"
            // take offsets 0 to 2, so "[[" starts at 3. The value lands in the fragment where the
            // tag starts, and later fragments lose only the tag's remainder, keeping "y".
            var r = Render("[a\\]b]", 3, "V", null, null, t);
            Assert.Equal(new[] { "ab", "xV", "", "y" }, t.Select(e => e.Value));
            // After the first render the tag text is gone, so a second render throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => r.Render("W", null));
            // delimiters before the tag name in the first fragment do not count
            t = new[] { T("q]]][[a"), T("]]") };
            // In "q]]][[a" the tag's "[[" starts at offset 4; the earlier "]]]" stays as text.
            Render("[a]", 4, "V", null, null, t);
            Assert.Equal(new[] { "q]]]V", "" }, t.Select(e => e.Value));
        }

        [Fact]
        public void RendererWritesLinesAsRunsWithTheirFormatting()
        {
            var t = T("[[a]]");
            var p = new XElement("p", new XElement(XmlNames2.RunName, new XAttribute("lang", "x"), new XElement(XmlNames2.RunPropertiesName, "b"), t));
            // CRLF and LF both split the value, giving three lines, and each line becomes a copy
            // of the run with a break element between runs.
            Render("[a]", 0, "L1\r\nL2\nL3", null, null, t);
            Assert.Equal(new[] { XmlNames2.RunName, XmlNames2.BreakName, XmlNames2.RunName, XmlNames2.BreakName, XmlNames2.RunName }, p.Elements().Select(e => e.Name));
            // Each copied run keeps the run properties, whose text "b" shows in every value, and
            // the last run keeps the original run's lang attribute.
            Assert.Equal(new[] { "bL1", "bL2", "bL3" }, p.Elements(XmlNames2.RunName).Select(e => e.Value));
            Assert.Equal("x", (string)p.Elements().Last().Attribute("lang"));
            // text after the tag: the value is written as it stands
            t = T("[[a]] tail");
            Render("[a]", 0, "A\nB", null, null, t);
            Assert.Equal("A\nB tail", t.Value);
            object got = null;
            // For a source element the renderer passes the raw value, newline included, to the
            // callback instead of writing text.
            var s = new SourceElement(T("s"), XmlNames2.HyperlinkName, "[[a]]", v => got = v, null);
            Render("[a]", 0, "A\nB", null, null, s);
            Assert.Equal("A\nB", got);
        }

        [Fact]
        public void RendererTrailingSegmentNamesThePath()
        {
            // The path ends in the middle segment followed by "n", which counts as a trailing
            // segment, so "n" is read back.
            var path = new[] { "k", "s_18814", "n" };
            var r = Render("[a]", 0, null, path, null, T("[[a]]"));
            Assert.True(r.HasTrailingSegment());
            Assert.Equal("n", r.GetTrailingSegment());
            var list = new SlidingBuffer<PackagePartRenderer>();
            // SetPartName replaces the last segment in the renderer's own PathSegments; the array
            // passed in still ends in "n".
            r.SetPartName("m", list);
            Assert.Equal(new[] { "k", "s_18814", "m" }, r.PathSegments);
            Assert.Equal("n", path[2]);
            // Without a path, the tag's arguments start the segments and SetPartName appends the
            // middle segment and the name.
            r = Render("[a]", 0, null, null, new[] { "x" }, T("[[a]]"));
            Assert.False(r.HasTrailingSegment());
            r.SetPartName("m", list);
            Assert.Equal(new[] { "x", "s_18814", "m" }, r.PathSegments);
            Assert.Equal("m", r.GetTrailingSegment());
        }

        [Fact]
        public void SaveMergesMarkedCells()
        {
            // A cell marked "h" merges into the cell on its left and one marked "v" into the cell
            // above; an empty mark gives a plain cell.
            Func<string, XElement> c = mark => mark == "h" ? new XElement(XmlNames2.CellName, new XAttribute(XmlNames2.HorizontalMergeName, "s_13682"))
                : mark == "v" ? new XElement(XmlNames2.CellName, new XAttribute(XmlNames2.VerticalMergeName, "s_13682")) : new XElement(XmlNames2.CellName);
            Func<string[][], XElement> table = rows => new XElement(XmlNames2.TableName,
                new XElement(XmlNames2.GridName, new XElement("g"), new XElement("g"), new XElement("g")),
                rows.Select(row => new XElement(XmlNames2.RowName, row.Select(c))));
            var merge = typeof(PackageTemplate).GetMethod("MergeCells", BindingFlags.NonPublic | BindingFlags.Instance);
            // No field is set on the template; MergeCells is invoked only for its own table logic.
            var template = RuntimeHelpers.GetUninitializedObject(typeof(PackageTemplate));
            // In a three-column grid, the first cell absorbs two h cells (column span 3) and two v
            // cells below it (row span 3); the two-cell middle row is padded to three cells and
            // every merge mark is removed.
            var t = table(new[] { new[] { "", "h", "h" }, new[] { "v", "" }, new[] { "v", "", "" } });
            merge.Invoke(template, new object[] { t });
            var first = t.Descendants(XmlNames2.CellName).First();
            Assert.Equal(new[] { "3", "3" }, new[] { (string)first.Attribute(XmlNames2.ColumnSpanName), (string)first.Attribute(XmlNames2.RowSpanName) });
            Assert.Equal(3, t.Elements(XmlNames2.RowName).ElementAt(1).Elements().Count());
            Assert.DoesNotContain(t.Descendants(), e => e.Attribute(XmlNames2.HorizontalMergeName) != null || e.Attribute(XmlNames2.VerticalMergeName) != null);
            // a row longer than the grid leaves the whole table as it is
            t = table(new[] { new[] { "", "h", "" }, new[] { "", "", "", "" } });
            // The second row has four cells against a three-column grid, so MergeCells leaves even
            // the first row's h mark unmerged.
            merge.Invoke(template, new object[] { t });
            Assert.Null(t.Descendants(XmlNames2.CellName).First().Attribute(XmlNames2.ColumnSpanName));
        }

        [Fact]
        public void NullTableCellLeavesTheTagsCellUnmarked()
        {
            var text = T("[[a]]");
            var cell = new XElement(XmlNames2.CellName, text);
            new XElement(XmlNames2.TableName, new XElement(XmlNames2.GridName, new XElement("g", new XAttribute("s_848", "1000"))), new XElement(XmlNames2.RowName, cell));
            var template = RuntimeHelpers.GetUninitializedObject(typeof(PackageTemplate));
            // The template gets only an empty set of marked elements; the assertions below check
            // the tag's cell stays unmarked.
            typeof(PackageTemplate).GetField("_markedElements", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(template, new HashSet<XElement>());
            var data = new DataTable();
            data.Columns.Add("x");
            data.Columns.Add("y");
            data.Rows.Add("v", null);
            // One data row (v, null): the tag's cell takes "v", a new empty cell follows it, and
            // the tag's cell spans both with column span 2.
            Render("[a]", 0, null, null, new[] { "s_14174" }, text).Render(data, (PackageTemplate)template);
            // The tag's cell holds the value and spans the null cell; it is not marked to merge into the cell before it.
            Assert.Equal(new[] { "v", "" }, cell.Parent.Elements().Select(c => c.Value));
            Assert.Equal(("2", null), ((string)cell.Attribute(XmlNames2.ColumnSpanName), (string)cell.Attribute(XmlNames2.HorizontalMergeName)));

            // A grid wider than the row (widened for another row) keeps its columns and widths.
            text = T("[[a]]");
            var grid = new XElement(XmlNames2.GridName, Enumerable.Range(0, 3).Select(i => new XElement("g", new XAttribute("s_848", "1000"))));
            var table = new XElement(XmlNames2.TableName, grid, new XElement(XmlNames2.RowName, new XElement(XmlNames2.CellName, text)));
            data = new DataTable();
            data.Columns.Add("x");
            data.Columns.Add("y");
            data.Rows.Add("v", "w");
            // Two columns fit inside the three-column grid, so the grid and its widths are left
            // alone and the row gets two cells.
            Render("[a]", 0, null, null, null, text).Render(data, (PackageTemplate)template);
            Assert.Equal(new[] { "1000", "1000", "1000" }, grid.Elements().Select(g => (string)g.Attribute("s_848")));
            Assert.Equal(new[] { "v", "w" }, table.Element(XmlNames2.RowName).Elements().Select(c => c.Value));
            // A two-column array with no rows removes the tag's row, as a table with no rows does.
            text = T("[[a]]");
            table = new XElement(XmlNames2.TableName, new XElement(XmlNames2.GridName, new XElement("g", new XAttribute("s_848", "1000"))), new XElement(XmlNames2.RowName, new XElement(XmlNames2.CellName, text)));
            // A zero-row, two-column array still widens the grid from one column to two, even
            // though the row is removed.
            Render("[a]", 0, null, null, null, text).Render(new object[0, 2], (PackageTemplate)template);
            Assert.Empty(table.Elements(XmlNames2.RowName));
            Assert.Equal(2, table.Element(XmlNames2.GridName).Elements().Count());
        }

        [Fact]
        public void ResizeCopiesTheRowsBetweenTheFirstAndLastGroup()
        {
            // One tag in a table of page 1, and on page 2 in a table nested in a row and in the row below it.
            Func<XElement, XElement> frame = t => new XElement("d", new XElement("x", new XElement("x", new XElement("f", t))));
            Func<object, XElement> row = c => new XElement(XmlNames2.RowName, new XElement(XmlNames2.CellName, c));
            var t1 = new XElement(XmlNames2.TableName, row(T("[[a]]")));
            var t2 = new XElement(XmlNames2.TableName, row(new XElement(XmlNames2.TableName, row(T("[[a]]")))), row(T("[[a]]")));
            var p = Package.Open(new MemoryStream(), FileMode.Create);
            var p1 = Part(p, "/ppt/p1.xml", "<x/>");
            var p2 = Part(p, "/ppt/p2.xml", "<x/>");
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var template = RuntimeHelpers.GetUninitializedObject(typeof(PackageTemplate));
            // p1 is counted as page 1 (count 0) and p2 as page 2 (count 1); replacements and
            // tables start empty.
            typeof(PackageTemplate).GetField("partCounts", flags | BindingFlags.Public).SetValue(template, new Dictionary<PackagePart, int> { { p1, 0 }, { p2, 1 } });
            typeof(PackageTemplate).GetField("replacements", flags | BindingFlags.Public).SetValue(template, new KeyValuePair<string, string>[0]);
            typeof(PackageTemplate).GetField("tables", flags | BindingFlags.Public).SetValue(template, new Dictionary<string, TemplateTag[]>());
            var source = RuntimeHelpers.GetUninitializedObject(typeof(TemplateEngine));
            typeof(TemplateEngine).GetField("packageTemplate", flags).SetValue(source, template);
            typeof(TemplateEngine).GetField("processors", flags).SetValue(source, new Func<object, string, string[], object>[0]);
            // The pattern captures the word inside "[[...]]" as group 1 and an always empty group
            // 2.
            typeof(TemplateEngine).GetField("tagPattern", flags).SetValue(source, new System.Text.RegularExpressions.Regex(@"\[\[(\w+)()\]\]"));
            typeof(TemplateEngine).GetField("limit", flags).SetValue(source, 100);
            // The private constructor takes the prepared engine and ChangeLog.EmptyNode.
            var engine = (TemplateEngine)typeof(TemplateEngine).GetConstructor(flags, new[] { typeof(TemplateEngine), typeof(ITemplate) }).Invoke(new[] { source, ChangeLog.EmptyNode });
            // Fill has overloads, so the one with five parameters is chosen by its count.
            var fill = typeof(TemplateEngine).GetMethods(flags).Single(m => m.Name == "Fill" && m.GetParameters().Length == 5);
            fill.Invoke(engine, new object[] { new[] { frame(t1) }, null, p1, null, Level.TEXT });
            fill.Invoke(engine, new object[] { new[] { frame(t2) }, null, p2, null, Level.TEXT });
            // Initialize runs once, after both pages are filled, with no further parts.
            typeof(TemplateEngine).GetMethod("Initialize", flags).Invoke(engine, new object[] { new PartDocument[0] });
            // Resizing "a" to 2 copies the block once: t1 goes from one row to two.
            Assert.True(engine.Resize(new[] { "a" }, 2));
            Assert.Equal(2, t1.Elements().Count());
            // page 2 copies its two rows, the first holding the nested table, after the second
            Assert.Equal(new[] { 1, 0, 1, 0 }, t2.Elements().Select(r => r.Descendants(XmlNames2.TableName).Count()));
        }
    }
}
