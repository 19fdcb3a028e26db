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
        public readonly XElement Target;
        public readonly bool IsTopLevel;
        public readonly ChartExpander Owner;
        public readonly int LineNumber;
        public readonly XElement Body;
        public readonly XElement Footer;
        public readonly XElement Container;
        public readonly List<XElement> Ancestors;
        public readonly XElement PreviousSibling;
        public readonly int Index;
        public readonly XElement Scope;
        public readonly XElement Details;
        public readonly string Kind;
        public readonly string Label;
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
            Target = PackageHelper.FindAncestor(source, WordXmlNames.Paragraph);
            Body = PackageHelper.FindAncestor(source, WordXmlNames.Row);
            if (Body != null)
            {
                Footer = PackageHelper.FindAncestor(Body, WordXmlNames.Table);
            }

            NumberingResolver resolver = builder.Writer;
            if (resolver.HasKnownNumbering(Target))
            {
                string styleId = resolver.GetParagraphStyleId(Target);
                if (styleId.Length != 0)
                {
                    IsTopLevel = true;
                    LineNumber = resolver.ResolveNumId(Target) ?? 0;
                    int level = LineNumber;
                    Index = 0;
                    XElement candidate = Target;
                    List<XElement> before = new List<XElement>(Target.ElementsBeforeSelf());
                    int remaining = before.Count;
                    // Walks backwards from Target through earlier siblings while each has known
                    // numbering at Target's level or deeper; Index counts the items visited,
                    // including Target.
                    while (true)
                    {
                        Index++;
                        PreviousSibling = candidate;
                        candidate = remaining > 0 ? before[--remaining] : null;
                        bool known = resolver.HasKnownNumbering(candidate);
                        level = known ? (resolver.ResolveNumId(candidate) ?? 0) : 0;
                        // Stops on the first sibling without known numbering or with a shallower
                        // level, so PreviousSibling ends as the earliest item of the run. With
                        // levels 0, 1, 2 before a Target at level 1, the walk visits Target, the
                        // 2 and the 1, stops at the 0, and Index is 3.
                        if (!known || level < LineNumber)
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
                XAttribute kindAttribute = entry != null ? entry.Attribute(WordXmlNames.XPath) : null;
                XAttribute labelAttribute = entry != null ? entry.Attribute(WordXmlNames.StoreItemId) : null;
                XAttribute commentAttribute = entry != null ? entry.Attribute(WordXmlNames.XmlName68) : null;
                // Kind, Label and Comment are set only when both the kind and label attributes
                // exist; Comment may still be null.
                if (kindAttribute != null && labelAttribute != null)
                {
                    Kind = kindAttribute.Value;
                    Label = labelAttribute.Value;
                    Comment = commentAttribute != null ? commentAttribute.Value : null;
                }
            }

            // Explicit names win; otherwise a single name is derived, in order, from Kind and
            // Label, the numbered Target, Body, or the typed element, else none.
            Fallbacks = names;
            if (names != null)
            {
                Names = names;
            }
            else if (Kind != null)
            {
                Names = new string[] { string.Concat(StringTable.jbq(27702), Kind, Label) };
            }
            else if (IsTopLevel)
            {
                Names = new string[] { PackageHelper.UniqueId(Target) };
            }
            else if (Body != null)
            {
                Names = new string[] { PackageHelper.UniqueId(Body) };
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
