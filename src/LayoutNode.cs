using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Templating
{
    internal sealed class LayoutNode
    {
        internal enum ValueKind
        {
            Primary,
            Secondary,
            Other,
            // The kind whose two root names hold parts that come several to a document.
            Collection = Secondary
        }

        public readonly XElement Source;
        public readonly XElement Paragraph;
        public readonly bool IsTopLevel;
        public readonly ChartExpander Owner;
        public readonly int ListLevel;
        public readonly XElement Row;
        public readonly XElement Table;
        public readonly XElement Container;
        public readonly List<XElement> Ancestors;
        public readonly XElement PreviousSibling;
        public readonly int Index;
        public readonly XElement Scope;
        public readonly XElement Details;
        public readonly string XPath;
        public readonly string StoreItemId;
        public readonly string Comment;
        public readonly ValueKind ValueType;
        public readonly string[] Names;
        internal readonly string[] Fallbacks;
        internal readonly bool UsesDefaults;

        public LayoutNode(XElement source, string[] names, SourceElement element, TemplateBuilder builder)
        {
            Source = source;
            // Owner is null unless element is a TypedElement of ChartExpander.
            TypedElement<ChartExpander> typed = element != null ? element as TypedElement<ChartExpander> : null;
            Owner = typed != null ? typed.Payload : null;
            Ancestors = new List<XElement>(source.Ancestors());
            Ancestors.Reverse();
            Paragraph = PackageHelper.FindAncestor(source, WordXmlNames.Paragraph);
            Row = PackageHelper.FindAncestor(source, WordXmlNames.Row);
            if (Row != null)
            {
                Table = PackageHelper.FindAncestor(Row, WordXmlNames.Table);
            }

            NumberingResolver resolver = builder.Numbering;
            if (resolver.HasKnownNumbering(Paragraph))
            {
                string numId = resolver.ResolveNumId(Paragraph);
                if (numId.Length != 0)
                {
                    IsTopLevel = true;
                    ListLevel = resolver.ResolveLevel(Paragraph) ?? 0;
                    int level = ListLevel;
                    Index = 0;
                    XElement candidate = Paragraph;
                    List<XElement> before = new List<XElement>(Paragraph.ElementsBeforeSelf());
                    int remaining = before.Count;
                    // Walks backwards from Paragraph through earlier siblings while each has known
                    // numbering at Paragraph's level or deeper; Index counts the items visited,
                    // including Paragraph.
                    while (true)
                    {
                        Index++;
                        PreviousSibling = candidate;
                        candidate = remaining > 0 ? before[--remaining] : null;
                        bool known = resolver.HasKnownNumbering(candidate);
                        level = known ? (resolver.ResolveLevel(candidate) ?? 0) : 0;
                        // Stops on the first sibling without known numbering or with a shallower
                        // level, so PreviousSibling ends as the earliest item of the run. With
                        // levels 0, 1, 2 before a Paragraph at level 1, the walk visits Paragraph, the
                        // 2 and the 1, stops at the 0, and Index is 3.
                        if (!known || level < ListLevel)
                        {
                            break;
                        }
                    }
                    Container = PreviousSibling;
                    // If the first item's parent is not the WordXmlNames.Body element, the container
                    // becomes its third ancestor counted from the document root.
                    if (Container.Parent.Name != WordXmlNames.Body)
                    {
                        Container = Container.Ancestors().Reverse().Skip(2).FirstOrDefault();
                    }
                }
            }
            else
            {
                // Without known numbering, the container is the element two levels below the
                // document root, or null when the source sits higher.
                Container = Ancestors.Count > 2 ? Ancestors[2] : null;
            }

            // The value kind comes from the root name of whichever document holds the container,
            // falling back to the source itself.
            XElement rootSource = Container ?? source;
            string rootName = rootSource.Document.Root.Name.LocalName;
            if (rootName == StringTable.jbq(27662))
            {
                ValueType = ValueKind.Primary;
            }
            else if (rootName == StringTable.jbq(27682) || rootName == StringTable.jbq(27692))
            {
                ValueType = ValueKind.Secondary;
            }
            else
            {
                ValueType = ValueKind.Other;
            }

            // Ancestors runs from the root down, so Scope is the parent of the outermost
            // WordXmlNames.XmlName62 ancestor and Details the parent of the innermost one.
            XElement first = Ancestors.Find(HasScopeName);
            if (first != null)
            {
                Scope = first.Parent;
                XElement last = Ancestors.FindLast(HasScopeName);
                Details = last.Parent;
                XElement settings = Details.Element(WordXmlNames.XmlName64);
                XElement entry = settings != null ? settings.Element(WordXmlNames.DataBinding) : null;
                XAttribute xpathAttribute = entry != null ? entry.Attribute(WordXmlNames.XPath) : null;
                XAttribute storeItemIdAttribute = entry != null ? entry.Attribute(WordXmlNames.StoreItemId) : null;
                XAttribute commentAttribute = entry != null ? entry.Attribute(WordXmlNames.XmlName68) : null;
                // XPath, StoreItemId and Comment are set only when both the xpath and store item
                // id attributes exist; Comment may still be null.
                if (xpathAttribute != null && storeItemIdAttribute != null)
                {
                    XPath = xpathAttribute.Value;
                    StoreItemId = storeItemIdAttribute.Value;
                    Comment = commentAttribute != null ? commentAttribute.Value : null;
                }
            }

            // Explicit names win; otherwise a single name is derived, in order, from XPath and
            // StoreItemId, the numbered Paragraph, Row, or the typed element, else none.
            Fallbacks = names;
            if (names != null)
            {
                Names = names;
            }
            else if (XPath != null)
            {
                Names = new string[] { string.Concat(StringTable.jbq(27702), XPath, StoreItemId) };
            }
            else if (IsTopLevel)
            {
                Names = new string[] { PackageHelper.UniqueId(Paragraph) };
            }
            else if (Row != null)
            {
                Names = new string[] { PackageHelper.UniqueId(Row) };
            }
            else if (typed != null)
            {
                Names = new string[] { PackageHelper.UniqueId(element) };
            }
            else
            {
                Names = new string[0];
            }
            // True whenever no names were passed in, even if derivation yields an empty array.
            UsesDefaults = names == null;
        }

        private static bool HasScopeName(XElement element)
        {
            return element.Name == WordXmlNames.XmlName62;
        }
    }
}
