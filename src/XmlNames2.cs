/*
 * Holds the XML names used to find elements and attributes in template XML, built once from
 * string-table entries when the type is first used. Names that share a namespace use the same
 * string-table entry for it: fifteen use one namespace, nine use a second, the chart name uses a
 * third, and the last four are in no namespace. Because XName instances are atomized, comparing
 * against these fields matches any equal name found in loaded documents.
 */
using System.Xml.Linq;

namespace Templating
{
    /// <summary>
    /// Abstract, with only static fields, so it is used through the type name and never
    /// instantiated.
    /// </summary>
    internal abstract class XmlNames2
    {
        internal static readonly XName RunName       = XName.Get(StringTable.Get(572), StringTable.Get(11174));
        internal static readonly XName TextName      = XName.Get(StringTable.Get(702), StringTable.Get(11174));
        internal static readonly XName ParagraphName = XName.Get(StringTable.Get(874), StringTable.Get(11174));
        internal static readonly XName SourceName    = XName.Get(StringTable.Get(880), StringTable.Get(11174));
        internal static readonly XName RunPropertiesName = XName.Get(StringTable.Get(14426), StringTable.Get(11174));
        internal static readonly XName RowName       = XName.Get(StringTable.Get(716), StringTable.Get(11174));
        internal static readonly XName CellName      = XName.Get(StringTable.Get(708), StringTable.Get(11174));
        internal static readonly XName ValueName     = XName.Get(StringTable.Get(810), StringTable.Get(11174));
        internal static readonly XName TableName     = XName.Get(StringTable.Get(724), StringTable.Get(11174));
        internal static readonly XName GridName      = XName.Get(StringTable.Get(734), StringTable.Get(11174));
        internal static readonly XName ElementName   = XName.Get(StringTable.Get(14436), StringTable.Get(11174));
        internal static readonly XName ContentName   = XName.Get(StringTable.Get(14452), StringTable.Get(11174));
        internal static readonly XName ItemName      = XName.Get(StringTable.Get(14468), StringTable.Get(11174));
        internal static readonly XName BreakName     = XName.Get(StringTable.Get(998), StringTable.Get(11174));
        internal static readonly XName HyperlinkName = XName.Get(StringTable.Get(14490), StringTable.Get(11174));
        /// <summary>
        /// This name and the eight after it share a second namespace entry.
        /// </summary>
        internal static readonly XName ListName      = XName.Get(StringTable.Get(14514), StringTable.Get(14522));
        internal static readonly XName AttributeName = XName.Get(StringTable.Get(14642), StringTable.Get(14522));
        internal static readonly XName LinkName      = XName.Get(StringTable.Get(14658), StringTable.Get(14522));
        internal static readonly XName ReferenceName = XName.Get(StringTable.Get(11502), StringTable.Get(14522));
        internal static readonly XName PathName      = XName.Get(StringTable.Get(10576), StringTable.Get(14522));
        internal static readonly XName TextBodyName  = XName.Get(StringTable.Get(14670), StringTable.Get(14522));
        internal static readonly XName KeyName       = XName.Get(StringTable.Get(14686), StringTable.Get(14522));
        internal static readonly XName PageListName  = XName.Get(StringTable.Get(14714), StringTable.Get(14522));
        internal static readonly XName PageName      = XName.Get(StringTable.Get(14734), StringTable.Get(14522));
        /// <summary>
        /// Its local-name entry is the same one that EmbeddedWorkbookRewriter passes when it
        /// creates cloned chart parts.
        /// </summary>
        internal static readonly XName ChartName     = XName.Get(StringTable.Get(1828), StringTable.Get(1842));
        /// <summary>
        /// XName.Get with a single argument yields a name in no namespace. Such names match only
        /// elements or attributes written without a namespace.
        /// </summary>
        internal static readonly XName ColumnSpanName = XName.Get(StringTable.Get(854));
        internal static readonly XName RowSpanName   = XName.Get(StringTable.Get(14748));
        internal static readonly XName VerticalMergeName = XName.Get(StringTable.Get(832));
        internal static readonly XName HorizontalMergeName = XName.Get(StringTable.Get(14766));
    }
}
