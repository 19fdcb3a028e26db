/*
 * Drives ITemplateDocument.Process over dictionaries, sequences, readers, plain objects,
 * DataTables and DataSets, and checks either the text a run writes or a log of the replacements it
 * made. Run opens a freshly built document over the one-line template and returns the UTF-8 output
 * once the document is disposed. Fill sets the document's Templater through reflection, so the
 * builder's joined rules act on a hand-written ITemplater; Bind adds that templater's log and the
 * tags it still holds. Named counts how many occurrences of each tag are left, while Occurrences
 * keeps one metadata array per line. The last test checks the builder's argument validation and
 * that the builder still works afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Templating;
using Xunit;

namespace ELVIVEX.Templater.Tests
{
    // ITemplateDocument.Process<T> by kind of data, from the public start. Under the stand-in string table the only
    // tag is "s_47338", named "": the built-in rules render an empty name only through RenderValue (a null value, a
    // reader column), never from a member, a DataColumn (never named "") or a non-null dictionary value.
    public class DataProcessingTests
    {
        /// <summary>
        /// The tag sits between '&lt;' and '&gt;' so the output shows exactly what was put in. A
        /// tag that is left unfilled stays as written, so Template itself is the expected output
        /// when nothing replaced it.
        /// </summary>
        const string Template = "a <s_47338> b\n";
        /// <summary>
        /// Maps the empty tag name to null, which is the only dictionary value the built-in rules
        /// render for that name; "a &lt;&gt; b\n" therefore means the tag was filled with nothing.
        /// </summary>
        static readonly Dictionary<string, object> Null = new Dictionary<string, object> { { "", null } };

        /// <summary>
        /// The builder is optional, and a null builder means the defaults. The check runs inside
        /// the using block while the document is still open; the output is read only after
        /// disposal, which is when the processed document is written.
        /// </summary>
        static string Run<T>(T data, IDocumentFactoryBuilder builder = null, Action<ITemplateDocument> check = null)
        {
            var output = new MemoryStream();
            // "s_45592" is the document type handed to Open; it is the same value
            // DocumentFactoryTests calls Text.
            using (ITemplateDocument document = (builder ?? DocumentFactory.Builder()).Build().Open(new MemoryStream(Encoding.UTF8.GetBytes(Template)), "s_45592", output))
            {
                document.Process(data);
                check?.Invoke(document);
            }
            return Encoding.UTF8.GetString(output.ToArray());
        }

        // A reader whose one column is named "" (a DataTable can't name a column so).
        public class EmptyNameReader : DispatchProxy
        {
            /// <summary>
            /// The DataTableReader that every proxied call goes to; it is set right after Create,
            /// so no call may reach Invoke before Of returns.
            /// </summary>
            IDataReader inner;
            public static IDataReader Of(params string[] rows)
            {
                var table = new DataTable();
                table.Columns.Add("x");
                Array.ForEach(rows, row => table.Rows.Add(row));
                // DispatchProxy.Create builds an IDataReader whose every member call lands in
                // Invoke.
                IDataReader reader = Create<IDataReader, EmptyNameReader>();
                ((EmptyNameReader)(object)reader).inner = table.CreateDataReader();
                return reader;
            }
            protected override object Invoke(MethodInfo method, object[] args)
            {
                if (method.Name != "GetSchemaTable")
                    return method.Name == "get_Item" && args[0] is string ? inner[0] : method.Invoke(inner, args);
                DataTable schema = inner.GetSchemaTable();
                // Only the schema's column name changes; values still come from the "x" column, so
                // each row yields the string it was added with.
                schema.Rows[0]["ColumnName"] = "";
                return schema;
            }
        }

        [Fact]
        public void DictionaryFillsTheTagFromANullValue()
        {
            // A DBNull value in a non-generic Hashtable renders empty, just like null.
            Assert.Equal("a <> b\n", Run(Null));
            Assert.Equal("a <> b\n", Run(new Hashtable { { "", DBNull.Value } }));
            // A value goes through RenderTagWithContext, which skips an empty tag name.
            Assert.Equal(Template, Run(new Dictionary<string, object> { { "", "Y" } }));
        }

        [Fact]
        public void SequenceOfDictionariesRepeatsTheLinePerItem()
        {
            // Three items give three copies of the template line, each filled from its own
            // dictionary.
            Assert.Equal("a <> b\na <> b\na <> b\n", Run(new List<Dictionary<string, object>> { Null, Null, Null }));
            // A bare IEnumerator is taken as a sequence too: with T = IEnumerator, the two items
            // still repeat the line twice.
            Assert.Equal("a <> b\na <> b\n", Run<IEnumerator>(new[] { Null, Null }.GetEnumerator()));
            // Items of one list may mix null and DBNull values; both render empty.
            Assert.Equal("a <> b\na <> b\n", Run(new List<Hashtable> { new Hashtable { { "", null } }, new Hashtable { { "", DBNull.Value } } }));
        }

        [Fact]
        public void ReaderFillsOneLinePerRowAlsoInChunks()
        {
            // Each row of the reader yields one line holding that row's value.
            Assert.Equal("a <R1> b\na <R2> b\na <R3> b\n", Run(EmptyNameReader.Of("R1", "R2", "R3")));
            // Streaming(1) reads the rows one chunk at a time; the output is the same as without
            // streaming.
            Assert.Equal("a <R1> b\na <R2> b\na <R3> b\n", Run(EmptyNameReader.Of("R1", "R2", "R3"), DocumentFactory.Builder().Streaming(1)));
            // A reader with no rows removes the line altogether rather than leaving the tag in
            // place.
            Assert.Equal("", Run(EmptyNameReader.Of()));
        }

        [Fact]
        public void IncludedRuleRunsBeforeTheBuiltInsAndMayPassOn()
        {
            // Registered for an interface of the data: reached through the registry's variance.
            object seen = null;
            // The rule stores the data in seen through the assignment inside its condition, then
            // returns Replace's result; true stops the built-in rules, so "P" is written.
            Assert.Equal("a <P> b\n", Run(Null, DocumentFactory.Builder().Include<IDictionary>((prefix, templater, data) => (seen = data) != null && templater.Replace(prefix, "P"))));
            Assert.Same(Null, seen);
            // A rule that returns false hands over to the built-ins, which render the null value
            // as empty.
            Assert.Equal("a <> b\n", Run(Null, DocumentFactory.Builder().Include<object>((prefix, templater, data) => false)));
        }

        [Fact]
        public void PluginAndUnprocessedHandlerAreCalled()
        {
            var seen = new List<string>();
            // The plugin is called once, with tag "", no arguments and a null value (hence
            // "0null"), and the "L" it returns is what gets written.
            Assert.Equal("a <L> b\n", Run(Null, DocumentFactory.Builder().Include((object value, string tag, string[] args) => { seen.Add(tag + args.Length + (value ?? "null")); return "L"; })));
            Assert.Equal(new[] { "0null" }, seen);
            seen.Clear();
            // The second item lacks the key: its tag is reported.
            var items = new List<IDictionary<string, object>> { Null, new Dictionary<string, object> { { "k", 1 } } };
            // The first item fills the tag; the second has only "k", so its line keeps the tag,
            // and the handler sees an empty prefix, the one tag "" and that second item.
            Assert.Equal("a <> b\na <s_47338> b\n", Run(items, DocumentFactory.Builder().OnUnprocessed((prefix, templater, tags, data) => seen.Add(prefix + "|" + string.Join(",", tags) + "|" + (data == items[1])))));
            // Only one report: the handler is not called for the item that filled its tag.
            Assert.Equal(new[] { "||True" }, seen);
        }

        [Fact]
        public void EditorSchemaRecordsTheDataOfEachProcess()
        {
            XElement schema = null;
            var items = new List<IDictionary<string, object>> { Null };
            // Capacity is blacklisted so it is missing from the listed members; the resolver
            // contributes the metadata tag "t", and Configure(true) turns the editor on.
            var builder = DocumentFactory.Builder().Blacklist(items.GetType().GetProperty("Capacity")).ConfigureEditor().TagListing(true)
                .MetadataResolver(data => new Dictionary<string, TagMetadata> { { "t", null } }).Configure(true);
            // The check runs while the document is open, so the run's context can still produce
            // its schema.
            Assert.Equal("a <> b\n", Run(items, builder, d => schema = ((TemplateRun)d).context.Result()));
            string Name(XElement e) => (string)e.Attribute(StringTable.jbq(53314));
            // One Process call yields exactly one data element; Single fails if there are none or
            // several.
            XElement data = schema.Elements().Single();
            Assert.Equal("t", Name(data.Element(StringTable.jbq(53320))));
            // The template's tag "" shows up among the listed tags.
            Assert.Contains("", data.Elements(StringTable.jbq(53312)).Select(Name));
            // The list's own members, without the blacklisted one.
            Assert.Equal(new[] { "Count" }, data.Element(StringTable.jbq(53318)).Elements().Select(Name));
            // With Configure(false) the run keeps no editor context at all.
            Assert.Equal("a <> b\n", Run(Null, DocumentFactory.Builder().ConfigureEditor().TagListing(true).Configure(false), d => Assert.Null(((TemplateRun)d).context)));
        }

        // A document with named tags (the stand-in pattern gives none), put under a built document so the rules run
        // as the builder joins them. Each occurrence carries its own line token, as in the text processor.
        sealed class Named : ITemplater
        {
            /// <summary>
            /// Each successful Replace appends "tag=value" and each Resize appends "tags*n", so one
            /// string shows the order of all calls.
            /// </summary>
            public readonly List<string> Log = new List<string>();
            /// <summary>
            /// Occurrences left per tag. Tags lists only positive counts, so Bind's tail after " |
            /// " is the tags that were never filled.
            /// </summary>
            readonly Dictionary<string, int> count = new Dictionary<string, int>();
            /// <summary>
            /// The '|'-separated parts after the tag name, given back as its metadata.
            /// </summary>
            readonly Dictionary<string, string[]> meta = new Dictionary<string, string[]>();
            public Named(params string[] tags)
            {
                // For example, "Name|f" sets count["Name"] = 1 and meta["Name"] = ["f"].
                foreach (string[] parts in tags.Select(t => t.Split('|')))
                    (count[parts[0]], meta[parts[0]]) = (1, parts.Skip(1).ToArray());
            }
            public IEnumerable<string> Tags => count.Where(p => p.Value > 0).Select(p => p.Key).ToList();
            /// <summary>
            /// Appends entry 3568 followed by the remaining count as the occurrence's own token. It
            /// returns null once the count reaches 0, which makes Replace refuse.
            /// </summary>
            public string[] GetMetadata(string tag, bool all) => count.TryGetValue(tag, out int n) && n > 0 ? meta[tag].Append(StringTable.jbq(3568) + n).ToArray() : null;
            public string[] GetMetadata(string tag, int index) => GetMetadata(tag, true);
            public bool Replace(string tag, object value)
            {
                if (GetMetadata(tag, true) == null)
                    return false;
                // A tag replaced once drops out of Tags, unless Resize has raised its count
                // beforehand.
                count[tag]--;
                Log.Add(tag + "=" + value);
                return true;
            }
            /// <summary>
            /// Ignores the index and returns -1, meaning there is no next occurrence.
            /// </summary>
            public int Replace(string tag, int index, object value) { Replace(tag, value); return -1; }
            public bool Resize(IEnumerable<string> tags, int n)
            {
                // The tags are copied first, so the loop does not read the sequence while count
                // changes.
                foreach (string tag in tags.ToList())
                    count[tag] = n;
                // The log entry is added even for n = 0, which sets the counts to zero and hides
                // those tags from Tags.
                Log.Add(string.Join(",", tags) + "*" + n);
                return true;
            }
            public bool Resize(IEnumerable<TagPosition> tags, int n) => throw new NotSupportedException();
            // The clones are this document again, so their changes show in the one log.
            public IEnumerable<ITemplater> Clone(int n) => Enumerable.Repeat(this, n);
        }

        // The tag "Name" on lines that each carry their own metadata. Replace by index takes one line and gives the
        // index of the next, or -1.
        sealed class Occurrences : ITemplater
        {
            public readonly List<string> Log = new List<string>();
            /// <summary>
            /// One metadata array per remaining line; removing one shifts the next line into its
            /// index.
            /// </summary>
            readonly List<string[]> left;
            public Occurrences(params string[] lines) { left = lines.Select(line => line.Split('|')).ToList(); }
            public IEnumerable<string> Tags => left.Count > 0 ? new[] { "Name" } : new string[0];
            public string[] GetMetadata(string tag, bool all) => GetMetadata(tag, 0);
            /// <summary>
            /// Null past the last line or for any tag other than "Name".
            /// </summary>
            public string[] GetMetadata(string tag, int index) => tag == "Name" && index < left.Count ? left[index] : null;
            public bool Replace(string tag, object value) => GetMetadata(tag, 0) != null && Replace(tag, 0, value) >= -1;
            public int Replace(string tag, int index, object value)
            {
                Log.Add(value.ToString());
                left.RemoveAt(index);
                // After RemoveAt the next line sits at the same index; -1 once none is left.
                return index < left.Count ? index : -1;
            }
            public bool Resize(IEnumerable<string> tags, int n) => true;
            public bool Resize(IEnumerable<TagPosition> tags, int n) => throw new NotSupportedException();
            public IEnumerable<ITemplater> Clone(int n) => throw new NotSupportedException();
        }

        /// <summary>
        /// Opens the document over an empty template and discards the output; only the templater's
        /// calls matter.
        /// </summary>
        static void Fill<T>(T data, ITemplater templater, IDocumentFactoryBuilder builder)
        {
            using (ITemplateDocument document = (builder ?? DocumentFactory.Builder()).Build().Open(new MemoryStream(), "s_45592", new MemoryStream()))
            {
                // TemplateRun's Templater setter swaps in the given templater, so Process drives
                // it through the builder's rules.
                typeof(TemplateRun).GetProperty("Templater").SetValue(document, templater);
                document.Process(data);
            }
        }

        static string Bind<T>(T data, Named templater, IDocumentFactoryBuilder builder = null)
        {
            Fill(data, templater, builder);
            // For example, "Name=n | Other" means Name got "n" and Other was never filled.
            return string.Join(" ", templater.Log) + " | " + string.Join(",", templater.Tags);
        }

        public class Kid { public string Name = "c"; }
        /// <summary>
        /// Covers a property, a field, a read-only nested object and a parameterless method, all of
        /// which the built rules bind by name.
        /// </summary>
        public class Item
        {
            public string Name { get; set; } = "n";
            public int Age = 3;
            public Kid Kid { get; } = new Kid();
            public string Hello() { return "hi"; }
        }

        [Fact]
        public void BuiltRulesBindMembersColumnsRowsAndReaders()
        {
            // Members are bound in declaration order, with Kid.Name reached through the path.
            // "Other" has no member and stays.
            Assert.Equal("Name=n Age=3 Hello=hi Kid.Name=c | Other", Bind(new Item(), new Named("Name", "Age", "Hello", "Kid.Name", "Other")));
            // For a sequence, the tags are first resized to the item count (2) and then filled
            // item by item: n, c, then m, c.
            Assert.Equal("Name,Kid.Name*2 Name=n Kid.Name=c Name=m Kid.Name=c | ", Bind(new[] { new Item(), new Item { Name = "m" } }, new Named("Name", "Kid.Name")));
            var table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("Age", typeof(int));
            table.Rows.Add("a", 1);
            table.Rows.Add("b", 2);
            // A table resizes its column tags to the row count and fills row by row; "Other"
            // matches no column.
            Assert.Equal("Name,Age*2 Name=a Age=1 Name=b Age=2 | Other", Bind(table, new Named("Name", "Age", "Other")));
            // A single DataRow fills without any resize.
            Assert.Equal("Name=b | ", Bind(table.Rows[1], new Named("Name")));
            // A reader gives the same calls as the table it was made from.
            Assert.Equal("Name,Age*2 Name=a Age=1 Name=b Age=2 | ", Bind(table.CreateDataReader(), new Named("Name", "Age")));
            var set = new DataSet();
            set.Tables.Add(table);
            // Only tags that match a column take part, so just Age is resized and filled.
            Assert.Equal("Age*2 Age=1 Age=2 | ", Bind(set, new Named("Age")));
            // Under a prefix, tags marked by entry 530 are not resized, and are cleared at the end.
            Assert.Equal("Items.Name= | ", Bind(new Dictionary<string, object> { { "Items", table.Clone() } }, new Named("Items.Name|" + StringTable.jbq(530))));
            // Only a table's own child tables give it their columns.
            var related = new DataSet();
            DataTable a = related.Tables.Add("a"), b = related.Tables.Add("b"), c = related.Tables.Add("c"), d = related.Tables.Add("d");
            a.Columns.Add("A");
            b.Columns.Add("BA");
            b.Columns.Add("B");
            c.Columns.Add("C");
            d.Columns.Add("DC");
            d.Columns.Add("D");
            a.Rows.Add("1");
            b.Rows.Add("1", "b");
            c.Rows.Add("2");
            d.Rows.Add("2", "d");
            d.Rows.Add("2", "e");
            related.Relations.Add(a.Columns[0], b.Columns[0]);
            related.Relations.Add(c.Columns[0], d.Columns[0]);
            // Trace: a has one row, so A and B are resized to 1, A=1, then B is resized to its one
            // child row and gets b. c resizes C and D to 1, C=2, then D is resized to its two
            // child rows (d and e). b and d are never filled again as tables of their own.
            Assert.Equal("A,B*1 A=1 B*1 B=b C,D*1 C=2 D*2 D=d D=e | ", Bind(related, new Named("A", "B", "C", "D")));
            // A column marked by entry 15334 splits the data set by value: a table without that column matches no
            // row, and with no rows at all the region is emptied.
            var split = new DataSet();
            split.Tables.Add("k").Columns.Add("K");
            split.Tables.Add("o").Columns.Add("O");
            Assert.Equal("O*0 | K", Bind(split, new Named("K|" + StringTable.jbq(15334), "O")));
            split.Tables[0].Rows.Add("x");
            split.Tables[1].Rows.Add("y");
            Assert.Equal("O*0 | K", Bind(split, new Named("K|" + StringTable.jbq(15334), "O")));
            // So is an empty list whose items are marked so.
            Assert.Equal("Name*0 | ", Bind(new List<Item>(), new Named("Name|" + StringTable.jbq(15334))));
            // A nested dictionary reports its unfilled tag through the default handler, which marks it.
            Assert.StartsWith("a=A n.b=B n.c=" + StringTable.jbq(0) + "n.c]", Bind(new Dictionary<string, object> { { "a", "A" }, { "n", new Dictionary<string, object> { { "b", "B" } } } }, new Named("a", "n.b", "n.c")));
        }

        [Fact]
        public void IncludedConvertersHandlersTransformersAndBuilderSettingsApply()
        {
            // The converter runs for the metadata "f" only; Age has none and keeps its value.
            Assert.Equal("Name=<n> Age=3 | ", Bind(new Item(), new Named("Name|f", "Age"), DocumentFactory.Builder().Include((object value, string format) => format == "f" ? "<" + value + ">" : value)));
            // The handler replaces the tag itself and returns Handled.ThisTag, so the built-in
            // replace is skipped and the log holds only "Hn".
            Assert.Equal("Name=Hn | ", Bind(new Item(), new Named("Name|h"), DocumentFactory.Builder().Include((object value, string item, string tag, int index, ITemplater t) =>
                item == "h" && t.Replace(tag, "H" + value) ? Handled.ThisTag : Handled.Nothing)));
            // With ':' as the separator, "Name:x" reads Name and passes "x" as the argument; the
            // converter gets the member value and that argument.
            Assert.Equal("Name:x=n+x | ", Bind(new Item(), new Named("Name:x"), DocumentFactory.Builder().NavigateSeparator(':').Include((object source, object value, string member, string argument) => value + "+" + argument)));
            // Once '/' is the path separator, "Kid.Name" is no longer a path, so it stays
            // unfilled.
            Assert.Equal("Kid/Name=c | Kid.Name", Bind(new Item(), new Named("Kid/Name", "Kid.Name"), DocumentFactory.Builder().NavigateUsing('/')));
            // The blacklisted property is never bound, so its tag stays.
            Assert.Equal("Age=3 | Name", Bind(new Item(), new Named("Name", "Age"), DocumentFactory.Builder().Blacklist(typeof(Item).GetProperty("Name"))));
            // The argument of a key in a nested dictionary is read after the key, not from the path.
            Assert.Equal("n:f.k:g=v+g | ", Bind(new Dictionary<string, object> { { "n", new Dictionary<string, object> { { "k", "v" } } } }, new Named("n:f.k:g"),
                DocumentFactory.Builder().NavigateSeparator(':').Include((object source, object value, string member, string argument) => value is string ? value + "+" + argument : value)));
            // A handler that takes one line of a tag leaves the next line to be read from its first entry.
            var lines = new Occurrences("h|" + StringTable.jbq(18814) + "|L", "x|y|h|" + StringTable.jbq(18814) + "|L");
            // Each of the two lines reaches the handler on its own call, with its own index.
            Fill(new[] { new Item() }, lines, DocumentFactory.Builder().Include((object value, string item, string tag, int index, ITemplater t) =>
                item == "h" && t.Replace(tag, index, "H" + value) >= -1 ? Handled.ThisTag : Handled.Nothing));
            Assert.Equal(new[] { "Hn", "Hn" }, lines.Log);
            // Built-in converters: padding on the right, and a literal for an empty value.
            Assert.Equal("Name=nxx | ", Bind(new Item(), new Named("Name|PADRIGHT(3,x)")));
            // A null value is written as the literal between the carets.
            Assert.Equal("a=none | ", Bind(new Dictionary<string, object> { { "a", null } }, new Named("a|^none^")));
            // A builder built again keeps its own order: a converter included after the first build applies.
            var again = DocumentFactory.Builder();
            again.Build();
            // The converter is included only after an earlier Build, yet the next Build still
            // applies it.
            Assert.Equal("Name=<n> | ", Bind(new Item(), new Named("Name|f"), again.Include((object value, string format) => format == "f" ? "<" + value + ">" : value)));
        }

        [Fact]
        public void BuilderRejectsNullAndOutOfRangeArguments()
        {
            var builder = DocumentFactory.Builder();
            // ResizeLimit must be at least 1, and Streaming at least 0, as the accepted calls
            // below show.
            Assert.Throws<ArgumentOutOfRangeException>(() => builder.ResizeLimit(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => builder.Streaming(-1));
            builder.Streaming(0).ResizeLimit(1);
            Assert.Throws<ArgumentNullException>(() => builder.WithMatcher(null));
            Assert.Throws<ArgumentNullException>(() => builder.WithMatcher(null, TagPattern.BRACES));
            Assert.Throws<ArgumentNullException>(() => builder.Include((Func<object, object, string, string, object>)null));
            Assert.Throws<ArgumentNullException>(() => builder.Include((Func<object, string, object>)null));
            Assert.Throws<ArgumentNullException>(() => builder.Include((Func<object, string, string, int, ITemplater, Handled>)null));
            Assert.Throws<ArgumentNullException>(() => builder.Include<object>(null));
            Assert.Throws<ArgumentNullException>(() => builder.Include((Func<object, string, string[], object>)null));
            Assert.Throws<ArgumentNullException>(() => builder.OnUnprocessed(null));
            Assert.Throws<ArgumentNullException>(() => builder.Blacklist(null));
            // -2 is rejected while -1 is accepted, and Configure hands back the same builder.
            Assert.Throws<ArgumentException>(() => builder.ConfigureSpreadsheet().NewSheetsLimit(-2));
            Assert.Same(builder, builder.ConfigureSpreadsheet().NewSheetsLimit(-1).FormulaWarnings(true).Configure());
            // One alias may take several targets.
            IEditorConfigurationBuilder editor = builder.ConfigureEditor().AddAlias("a", "t").AddAlias("a", "u");
            Assert.Throws<ArgumentException>(() => editor.AddAlias("", "v"));
            Assert.Throws<ArgumentException>(() => editor.AddAlias("b", null));
            // A target that another alias already has is refused, as are an empty alias and a null
            // target.
            Assert.Throws<ArgumentException>(() => editor.AddAlias("b", "t"));
            // The failed calls leave the builder usable: it still builds and renders the template.
            Assert.Equal("a <> b\n", Run(Null, builder));
        }
    }
}
