/*
 * Runs the text document templater end to end: each test feeds a UTF-8 template string through
 * Run, works on the document's ITemplater and compares the rendered output with an expected
 * string. Tests cover tag listing, metadata, replacement by name and by index, resizing by names
 * and positions, cloning and streaming. The last two tests work directly on SlidingBuffer and
 * ChangeLog. In expected text, a filled tag shows its value between angle brackets, and a null
 * value gives "<>".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ELVIVEX.Templater;
using Templating;
using Xunit;

namespace ELVIVEX.Templater.Tests
{
    public class TextDocumentTests
    {
        // With the stand-in string table the only tag is this text, parsed as the tag "".
        const string T = "<s_47338>";

        /// <summary>
        /// A null builder falls back to DocumentFactory.Builder(). The output is read only after
        /// the using block has disposed the document, so assertions see all it wrote by closing.
        /// MemoryStream.ToArray still works even if the document closed that stream.
        /// </summary>
        static string Run(string template, Action<ITemplater> job, string type = "s_45592", IDocumentFactoryBuilder builder = null)
        {
            var output = new MemoryStream();
            using (var doc = (builder ?? DocumentFactory.Builder()).Build().Open(new MemoryStream(Encoding.UTF8.GetBytes(template)), type, output))
                job(doc.Templater);
            return Encoding.UTF8.GetString(output.ToArray());
        }

        /// <summary>
        /// Fills the next n occurrences of the tag "" with "0", "1" and so on, asserting each
        /// succeeds, so the expected text shows the order in which the templater visits tags.
        /// </summary>
        static void Fill(ITemplater t, int n)
        {
            for (var i = 0; i < n; i++) Assert.True(t.Replace("", i.ToString()));
        }

        [Fact]
        public void TagsListsEachTagOnceAndOnlyOnLinesWithAnOpener()
        {
            // Two lines hold the tag but Tags lists "" once, and with no replacement the output
            // equals the template.
            Assert.Equal("a " + T + "\nb " + T + "\nc\n", Run("a " + T + "\nb " + T + "\nc\n", t => Assert.Equal(new[] { "" }, t.Tags)));
            // Without the bracketing characters the same word is plain text, so no tag is found.
            Run("a s_47338 b\n", t => Assert.Empty(t.Tags));
        }

        [Fact]
        public void GetMetadataGivesArgumentsOrTheLinesToken()
        {
            Run("a " + T + "\nb " + T + "\n", t =>
            {
                Assert.Empty(t.GetMetadata("", true));
                Assert.Empty(t.GetMetadata("", false));
                Assert.Empty(t.GetMetadata("x", true));
                var first = Assert.Single(t.GetMetadata("", 0));
                Assert.Null(t.GetMetadata("x", 0));
                Assert.NotEqual(first, Assert.Single(t.GetMetadata("", 1)));
                Assert.Null(t.GetMetadata("", 2));
                Assert.Null(t.GetMetadata("", -1));
            });
        }

        [Fact]
        public void ReplaceFillsTagsInOrderAndKeepsTheMissingLastEnding()
        {
            // The template has no final newline and neither does the output. Once both tags are
            // filled, further Replace calls return false, as does an unknown name.
            Assert.Equal("a <X>\n\nb <>", Run("a " + T + "\n\nb " + T, t =>
            {
                Assert.True(t.Replace("", "X"));
                Assert.True(t.Replace("", null));
                Assert.False(t.Replace("", "Y"));
                Assert.False(t.Replace("q", "Y"));
            }));
        }

        [Fact]
        public void ReplaceAtIndexTellsWhenTheTagFollowsOnItsLine()
        {
            Assert.Equal("a " + T + "\nb <X>\n", Run("a " + T + "\nb " + T + "\n", t =>
            {
                // Index 1 fills the second line's tag and returns -1, because no tag follows it on
                // that line; indexes 5 and -1 change nothing.
                Assert.Equal(-1, t.Replace("", 1, "X"));
                Assert.Equal(-1, t.Replace("", 5, "X"));
                Assert.Equal(-1, t.Replace("", -1, "X"));
            }));
            Assert.Equal("a <X> <Y>\n", Run("a " + T + " " + T + "\n", t =>
            {
                // Index 0 returns 0 because a second tag follows on the same line. The next call
                // with index 0 fills that following tag and returns -1.
                Assert.Equal(0, t.Replace("", 0, "X"));
                Assert.Equal(-1, t.Replace("", 0, "Y"));
            }));
        }

        [Fact]
        public void ResizeByNamesCopiesOrRemovesTheLine()
        {
            // A count of 3 copies the whole line "a T b" three times above "c", and Fill shows the
            // copies are filled top to bottom.
            Assert.Equal("a <0> b\na <1> b\na <2> b\nc\n", Run("a " + T + " b\nc\n", t => { Assert.True(t.Resize(new[] { "" }, 3)); Fill(t, 3); }));
            Assert.Equal("x\nc\n", Run("x\na " + T + " b\nc\n", t =>
            {
                // A count of 0 removes the line, so no tags remain and Replace fails.
                Assert.True(t.Resize(new[] { "" }, 0));
                Assert.Empty(t.Tags);
                Assert.False(t.Replace("", "X"));
            }));
            Assert.Equal("a " + T + "\n", Run("a " + T + "\n", t =>
            {
                // An unknown name or a null list returns false and leaves the template as it was.
                Assert.False(t.Resize(new[] { "q" }, 2));
                Assert.False(t.Resize((IEnumerable<string>)null, 2));
            }));
        }

        [Fact]
        public void ResizeByPositionsCopiesTheBlockAsOneGroup()
        {
            // Position 1 is the second occurrence of "", so only line b is copied.
            Assert.Equal("a <0>\nb <1>\nb <2>\n", Run("a " + T + "\nb " + T + "\n", t => { Assert.True(t.Resize(new[] { new TagPosition("", 1) }, 2)); Fill(t, 3); }));
            Assert.Equal("x\na <0>\nb <1>\na <2>\nb <3>\ny\n", Run("x\na " + T + "\nb " + T + "\ny\n", t =>
            {
                // Both positions copy lines a and b together as one block, giving a, b, a, b
                // rather than a, a, b, b.
                Assert.True(t.Resize(new[] { new TagPosition("", 0), new TagPosition("", 1) }, 2));
                // The last metadata entry is the same for the two tags of one copy and differs
                // between copies, so it marks the copy group.
                var m = Enumerable.Range(0, 4).Select(i => t.GetMetadata("", i).Last()).ToArray();
                Assert.Equal(m[0], m[1]);
                Assert.Equal(m[2], m[3]);
                Assert.NotEqual(m[0], m[2]);
                Fill(t, 4);
            }));
            // A count of 0 removes both lines of the block, leaving x and y.
            Assert.Equal("x\ny\n", Run("x\na " + T + "\nb " + T + "\ny\n", t => t.Resize(new[] { new TagPosition("", 0), new TagPosition("", 1) }, 0)));
        }

        [Fact]
        public void ResizeKeepsTheOrderOfTwoTagsOnACopiedLine()
        {
            Assert.Equal("a <0> <1>\nb <2>\na <3> <4>\nb <5>\n", Run("a " + T + " " + T + "\nb " + T + "\n", t =>
            {
                // Positions 0 and 2 are the first tag of line a and the tag of line b; line a is
                // copied with both of its tags.
                t.Resize(new[] { new TagPosition("", 0), new TagPosition("", 2) }, 2);
                Fill(t, 3);
                // After three fills, index 0 reaches the first tag still unfilled, which is the
                // first tag of the second copy. It returns 0 because another tag follows on that
                // line.
                Assert.Equal(0, t.Replace("", 0, "3"));
                Assert.True(t.Replace("", "4") && t.Replace("", "5"));
            }));
        }

        [Fact]
        public void ResizeRejectsBadPositionsAndLeavesTheTagsAsTheyWere()
        {
            Assert.Equal("a " + T + "\n", Run("a " + T + "\n", t =>
            {
                // An unknown name, an index past the only occurrence and a duplicated position
                // each throw ArgumentException.
                Assert.Throws<ArgumentException>(() => t.Resize(new[] { new TagPosition("q", 0) }, 0));
                Assert.Throws<ArgumentException>(() => t.Resize(new[] { new TagPosition("", 1) }, 0));
                Assert.Throws<ArgumentException>(() => t.Resize(new[] { new TagPosition("", 0), new TagPosition("", 0) }, 0));
                // An empty position list returns false without throwing.
                Assert.False(t.Resize(Array.Empty<TagPosition>(), 2));
                Assert.Equal(new[] { "" }, t.Tags);
                // ResizeLimit counts the copying resizes of each item; keeping one line counts none.
                Assert.True(t.Resize(new[] { "" }, 1));
            }, builder: DocumentFactory.Builder().ResizeLimit(1)));
            // One copying resize stays within a limit of 1.
            Assert.Equal("a " + T + "\na " + T + "\n", Run("a " + T + "\n", t => t.Resize(new[] { "" }, 2), builder: DocumentFactory.Builder().ResizeLimit(1)));
            // A second copying resize passes the limit of 1, and the ApplicationException escapes
            // Run.
            Assert.Throws<ApplicationException>(() => Run("a " + T + "\n", t => { t.Resize(new[] { "" }, 2); t.Resize(new[] { "" }, 2); }, builder: DocumentFactory.Builder().ResizeLimit(1)));
        }

        [Fact]
        public void CloneAppendsCopiesOfTheRenderedText()
        {
            // Clone(2) appends two copies of the text as rendered so far, each already holding
            // "<O>". Later replacements in the original and in each copy fill only their own
            // second tag.
            Assert.Equal("a <O>\nb <B>\na <O>\nb <C0>\na <O>\nb <C1>\n", Run("a " + T + "\nb " + T + "\n", t =>
            {
                t.Replace("", "O");
                var c = t.Clone(2).ToList();
                t.Replace("", "B");
                c[0].Replace("", "C0");
                c[1].Replace("", "C1");
            }));
            // When the template has no final newline, a newline is put between the original and
            // the appended copy.
            Assert.Equal("a " + T + "\na <C>", Run("a " + T, t => t.Clone(1).Single().Replace("", "C")));
        }

        [Fact]
        public void StreamingWritesSealedLeadingLinesEarlyAndThenRefusesClone()
        {
            var tpl = "a " + T + "\nb " + T + "\nc " + T + "\nd " + T + "\n";
            // With Streaming(1), Resize by name copies only line d, the one tag line still open
            // after three fills. Clone then throws NotSupportedException, yet replacement still
            // works on the copies.
            Assert.Equal("a <0>\nb <1>\nc <2>\nd <3>\nd <4>\n", Run(tpl, t =>
            {
                Fill(t, 3);
                t.Resize(new[] { "" }, 2);
                Assert.Throws<NotSupportedException>(() => t.Clone(1));
                Assert.True(t.Replace("", "3") && t.Replace("", "4"));
            }, builder: DocumentFactory.Builder().Streaming(1)));
            // Open tags before the block keep everything in memory, so Clone still works.
            Run(tpl, t => { t.Resize(new[] { new TagPosition("", 3) }, 2); Assert.Single(t.Clone(1)); }, builder: DocumentFactory.Builder().Streaming(1));
        }

        [Fact]
        public void AllTextTypesReadAndWriteUtf8()
        {
            // Both type names read "é" and write "ü" as the same UTF-8 bytes.
            foreach (var type in new[] { "s_45592", "s_45650" })
                Assert.Equal("é <ü>\n", Run("é " + T + "\n", t => t.Replace("", "ü"), type));
        }

        /// <summary>
        /// The parent TextTemplate carries the given line, which the buffer test reads back as
        /// Parent.Index. The tag's args become the segment's Path.
        /// </summary>
        static PathSegment Item(int line, params string[] args)
        {
            var parent = new TextTemplate("x", new List<PathSegment>(), "\n", new string[0], line, false);
            return new PathSegment(parent, new TemplateTag("<t>", '>', 0, "<t>", "t", args), 0);
        }

        [Fact]
        public void SlidingBufferKeepsLineOrderAndDiscardsRelativeToItsHead()
        {
            var buffer = new SlidingBuffer<PathSegment>();
            var items = Enumerable.Range(0, 7).Select(i => Item(i, "n" + (i % 2))).ToArray();
            foreach (var i in new[] { 0, 1, 2, 5, 6, 3, 4 })
                buffer.InsertSorted(items[i], p => p.Parent.Index > i);
            Assert.Equal(items, buffer.Remaining());
            buffer.Initialize();
            // After Initialize, NameList gives the distinct names n0 and n1 in no fixed order,
            // hence the sort.
            Assert.Equal(new[] { "n0", "n1" }, buffer.NameList().OrderBy(n => n));

            buffer.Advance();
            // Advance moves the head to item 1, so item 0 no longer shows. DiscardRange(2) removes
            // item 3, two places past that head.
            buffer.DiscardRange(2);
            Assert.Equal(new[] { 1, 2, 4, 5, 6 }, buffer.Remaining().Select(p => p.Parent.Index));
            buffer.Remove(items[1]);
            buffer.Remove(items[5]);
            Assert.Equal(new[] { 2, 4, 6 }, buffer.Remaining().Select(p => p.Parent.Index));
            Assert.Same(items[2], buffer.Current());
            Assert.Same(items[6], buffer.Peek(2));
            Assert.Null(buffer.Peek(3));
            buffer.Compact();
            // After Compact, three items are left available.
            Assert.Equal(3, buffer.Available());

            // Relinking one copy of a tag leaves the arguments of the copies that share its declaration.
            var copy = items[0].CloneUnder(items[0].Parent);
            items[0].ReplaceLastSegment("z", buffer);
            Assert.Equal(new[] { "n0" }, copy.Path);
            // Once a tag's sealed items are all walked its list is dropped, and a later walk finds nothing.
            items[3].SetName("a");
            items[4].SetName("b");
            buffer.AddToTag("k", items[3]);
            buffer.AddToTag("k", items[4]);
            buffer.FindNext("k", 0, items[3]);
            Assert.Equal(-1, buffer.FindNext("k", 0, items[4]));
            Assert.Equal(-1, buffer.FindNext("k", 0, items[4]));
        }

        [Fact]
        public void DebugLogRecordsEachNodesChangesInOrder()
        {
            var log = new ChangeLog();
            // ToXml gives null while no node has been created.
            Assert.Null(log.ToXml());
            var node = log.CreateNode();
            node.Replace("a", "v");
            node.Replace("b", 2, 5);
            node.Resize(new[] { "c" }, 3);
            var clones = node.Clone(2).ToList();
            // The second clone's resize by position is logged under that clone's id.
            clones[1].Resize(new[] { new TagPosition("d", 1) }, 0);
            var culture = CultureInfo.CurrentCulture;
            // The current culture is switched to de-DE only for the date replacement and restored
            // right after.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            node.Replace("t", new DateTime(2024, 1, 2, 3, 4, 5));
            CultureInfo.CurrentCulture = culture;
            var xml = log.ToXml();
            Assert.Equal(new[] { "replace", "replace", "resize", "clone", "resize", "replace" }, xml.Elements().Select(x => x.Name.LocalName));
            var e = xml.Elements().ToList();
            // The first node's entries carry no id attribute; the second clone's entry carries id
            // "2".
            Assert.Null(e[0].Attribute("id"));
            Assert.Equal("2", (string)e[1].Attribute("index"));
            Assert.Equal("c", e[2].Value);
            Assert.Equal("2", (string)e[3].Attribute("length"));
            Assert.Equal("2", (string)e[4].Attribute("id"));
            Assert.Equal("1", (string)e[4].Element("insert").Attribute("position"));
            // A date is written in the invariant culture, as numbers are.
            Assert.Equal("01/02/2024 03:04:05", (string)e[5].Attribute(StringTable.jbq(1270)));
            // EmptyNode still yields the requested two clones, while a negative count yields none.
            Assert.Equal(2, ChangeLog.EmptyNode.Clone(2).Count());
            Assert.Empty(node.Clone(-1));
        }
    }
}
