using System;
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

namespace ELVIVEX.Templater.Tests
{
    // The sheet parts below the spreadsheet processor, which stops in PackageIndexer's constructor
    // under the stand-in string table; they are reached with hand-built objects.
    public class SheetPartTests
    {
        private readonly Package package = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);

        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
        }

        [Fact]
        public void RemovingCellsDropsOnlyThoseCellsAndTheirLinks()
        {
            // Built without its constructor: the source part and the relationships RemoveEntryRange reads.
            var part = package.CreatePart(new Uri("/sheet.xml", UriKind.Relative), "application/xml");
            using (var stream = part.GetStream()) new XDocument(new XElement("root")).Save(stream);
            var indexer = (PackageIndexer)RuntimeHelpers.GetUninitializedObject(typeof(PackageIndexer));
            Set(indexer, "Relationships", new RelationshipCache(CancellationToken.None));
            var builder = (PartBuilder)RuntimeHelpers.GetUninitializedObject(typeof(PartBuilder));
            Set(builder, "indexer", indexer);
            Set(builder, "Source", new PartDocument(part));
            var node = new PartBuilder.SegmentNode(builder, new XElement("row"), 1);
            foreach (var start in new[] { 0, 2, 4 })
                node.GetOrAddEntry(start);
            // No cell at column 1: the cell at column 2 stays.
            node.RemoveEntryRange(1, 1);
            Assert.Equal(new[] { 0, 2, 4 }, node.Entries.Select(e => e.Start));
            // A cell whose link has no relationship is removed with its link element.
            var links = new XElement("links", new XElement("link"));
            node.Entries[1].EntryRefs = new[] { new PartBuilder.EntryReference(node.Entries[1], links.Elements().First(), null) }.ToList();
            node.RemoveEntryRange(2, 2);
            Assert.Equal(new[] { 0, 4 }, node.Entries.Select(e => e.Start));
            Assert.False(links.HasElements);
        }

        [Fact]
        public void RemovedKeysAreNoLongerFound()
        {
            var registry = new SortableRegistry<string>(string.CompareOrdinal);
            registry.Add("b", "B");
            registry.Add("a", "A");
            registry.Remove("b");
            Assert.Null(registry.Find("b"));
            Assert.Equal(new[] { "a" }, registry.GetKeys());
            Assert.Equal(new[] { "A" }, registry.GetSorted());
        }

        [Fact]
        public void LinkValuesWithDelimitersMatchTheirWholeEscapedText()
        {
            // Under the stand-in table "s_0 x" is tracked (it holds "s_0") and the delimiters are the
            // characters of "s_93002", so the template holds its escaped form "['s'_'0 x]".
            var sheet = package.CreatePart(new Uri("/s.xml", UriKind.Relative), "application/xml");
            var link = package.CreatePart(new Uri("/l.xml", UriKind.Relative), "application/xml");
            using (var stream = link.GetStream()) new XDocument(new XElement("t", new XAttribute(StringTable.jbq(4286), "T"), new XAttribute(StringTable.jbq(4474), "A1:B2"),
                new XElement(XmlNames.XmlName47, new XElement(XmlNames.XmlName48, new XAttribute(StringTable.jbq(4286), "s_0 x"), new XElement(XmlNames.XmlName50, "T['s'_'0 x]"))))).Save(stream);
            var set = PartLinkSet.Create(null, new RelationshipCache.Relationship(new XElement("r")), link, sheet, new StringBuilder(), CancellationToken.None);
            set.ScanElements(n => null, u => "S", n => false);
            Assert.True(set.HasChangedLinks());
        }
    }
}
