/*
 * Builds, once, a fixed set of XML names that other code uses to find and create elements and
 * attributes in System.Xml.Linq trees. Each name's local part and namespace come from numbered
 * entries in StringTable, read through StringTable.jbq. The static constructor loads that table,
 * then resolves every field. Most names share the namespace from entry 4318, and smaller groups
 * share entries 1842 and 11314. Three helper methods expose the same lookup and XName construction
 * to callers that pass values typed as object.
 */
using System.Xml.Linq;

namespace Templating
{
    /// <summary>
    /// Holds only static members and is abstract, so it is never instantiated. Every field is
    /// filled by the static constructor before any member is first used.
    /// </summary>
    internal abstract class XmlNames
    {
        /// <summary>
        /// Names qualified with the namespace from entry 4318 unless their initializer below passes
        /// another entry or none.
        /// </summary>
        internal static readonly XName Value;
        internal static readonly XName Formula;
        internal static readonly XName Row;
        internal static readonly XName Cell;
        internal static readonly XName Text;
        internal static readonly XName InlineString;
        /// <summary>
        /// Built from a single entry with no namespace argument, unlike its neighbours, so it will
        /// not match the qualified names around it.
        /// </summary>
        internal static readonly XName XmlName07;
        internal static readonly XName StringItem;
        internal static readonly XName XmlName09;
        internal static readonly XName XmlName10;
        internal static readonly XName Sheets;
        internal static readonly XName Sheet;
        internal static readonly XName XmlName13;
        internal static readonly XName XmlName14;
        internal static readonly XName XmlName15;
        internal static readonly XName XmlName16;
        internal static readonly XName XmlName17;
        internal static readonly XName XmlName18;
        internal static readonly XName XmlName19;
        internal static readonly XName XmlName20;
        internal static readonly XName XmlName21;
        internal static readonly XName XmlName22;
        internal static readonly XName XmlName23;
        internal static readonly XName XmlName24;
        internal static readonly XName XmlName25;
        internal static readonly XName XmlName26;
        internal static readonly XName XmlName27;
        internal static readonly XName XmlName28;
        internal static readonly XName Dimension;
        internal static readonly XName Columns;
        internal static readonly XName XmlName31;
        internal static readonly XName XmlName32;
        internal static readonly XName Links;
        internal static readonly XName Link;
        internal static readonly XName SheetData;
        internal static readonly XName XmlName36;
        internal static readonly XName XmlName37;
        internal static readonly XName XmlName38;
        internal static readonly XName XmlName39;
        internal static readonly XName XmlName40;
        internal static readonly XName XmlName41;
        internal static readonly XName XmlName42;
        internal static readonly XName XmlName43;
        internal static readonly XName XmlName44;
        internal static readonly XName ExternalData;
        internal static readonly XName XmlName46;
        internal static readonly XName XmlName47;
        internal static readonly XName XmlName48;
        internal static readonly XName XmlName49;
        internal static readonly XName XmlName50;
        internal static readonly XName XmlName51;
        internal static readonly XName XmlName52;
        internal static readonly XName XmlName53;
        internal static readonly XName XmlName54;
        internal static readonly XName ShapeText;
        internal static readonly XName XmlName56;
        internal static readonly XName XmlName57;
        internal static readonly XName StartAnchor;
        internal static readonly XName EndAnchor;
        internal static readonly XName AnchorColumn;
        internal static readonly XName AnchorRow;
        internal static readonly XName Picture;
        internal static readonly XName XmlName63;
        internal static readonly XName XmlName64;
        internal static readonly XName XmlName65;
        internal static readonly XName ReferenceAttribute;
        internal static readonly XName KindAttribute;

        /// <summary>
        /// The runtime runs this once, before the first access to any static member. If any step
        /// throws, the type stays uninitialized and every later access throws
        /// TypeInitializationException.
        /// </summary>
        static XmlNames()
        {
            // Both calls run before the first jbq lookup below, so the table is loaded before any
            // entry is read.
            StringTable.Load();
            StartupGuard.Prepare();

            // XName.Get atomizes names: the same local text and namespace always give the same
            // XName instance. Value (entries 3078 and 4318) and Formula (10250 and 4318) share one
            // XNamespace object but are distinct names, so a match on one never matches the other.
            Value = XName.Get(StringTable.jbq(3078), StringTable.jbq(4318));
            Formula = XName.Get(StringTable.jbq(10250), StringTable.jbq(4318));
            Row = XName.Get(StringTable.jbq(10256), StringTable.jbq(4318));
            Cell = XName.Get(StringTable.jbq(10266), StringTable.jbq(4318));
            Text = XName.Get(StringTable.jbq(702), StringTable.jbq(4318));
            InlineString = XName.Get(StringTable.jbq(10272), StringTable.jbq(4318));
            XmlName07 = XName.Get(StringTable.jbq(10280));
            StringItem = XName.Get(StringTable.jbq(10286), StringTable.jbq(4318));
            XmlName09 = XName.Get(StringTable.jbq(10294), StringTable.jbq(4318));
            XmlName10 = XName.Get(StringTable.jbq(1050), StringTable.jbq(4318));
            Sheets = XName.Get(StringTable.jbq(10322), StringTable.jbq(4318));
            Sheet = XName.Get(StringTable.jbq(4544), StringTable.jbq(4318));
            XmlName13 = XName.Get(StringTable.jbq(10338), StringTable.jbq(4318));
            XmlName14 = XName.Get(StringTable.jbq(10366), StringTable.jbq(4318));
            XmlName15 = XName.Get(StringTable.jbq(10392), StringTable.jbq(4318));
            XmlName16 = XName.Get(StringTable.jbq(10416), StringTable.jbq(4318));
            XmlName17 = XName.Get(StringTable.jbq(10438), StringTable.jbq(4318));
            XmlName18 = XName.Get(StringTable.jbq(10454), StringTable.jbq(4318));
            // Names 19 to 28 each use a single string, which XName.Get reads as an expanded name.
            // Text in the "{namespace}local" form gives a qualified name, and plain text gives a
            // name with no namespace.
            XmlName19 = XName.Get(StringTable.jbq(10470));
            XmlName20 = XName.Get(StringTable.jbq(10498));
            XmlName21 = XName.Get(StringTable.jbq(10526));
            XmlName22 = XName.Get(StringTable.jbq(10534));
            XmlName23 = XName.Get(StringTable.jbq(10548));
            XmlName24 = XName.Get(StringTable.jbq(10576));
            XmlName25 = XName.Get(StringTable.jbq(10584));
            XmlName26 = XName.Get(StringTable.jbq(10600));
            XmlName27 = XName.Get(StringTable.jbq(10622));
            XmlName28 = XName.Get(StringTable.jbq(10642));
            // Back to the namespace from entry 4318, which runs through name 38.
            Dimension = XName.Get(StringTable.jbq(10662), StringTable.jbq(4318));
            Columns = XName.Get(StringTable.jbq(10684), StringTable.jbq(4318));
            XmlName31 = XName.Get(StringTable.jbq(10696), StringTable.jbq(4318));
            XmlName32 = XName.Get(StringTable.jbq(10706), StringTable.jbq(4318));
            Links = XName.Get(StringTable.jbq(10730), StringTable.jbq(4318));
            Link = XName.Get(StringTable.jbq(1522), StringTable.jbq(4318));
            SheetData = XName.Get(StringTable.jbq(10754), StringTable.jbq(4318));
            XmlName36 = XName.Get(StringTable.jbq(10776), StringTable.jbq(4318));
            XmlName37 = XName.Get(StringTable.jbq(10822), StringTable.jbq(4318));
            XmlName38 = XName.Get(StringTable.jbq(10840), StringTable.jbq(4318));
            // Names 39 to 46 use the namespace from entry 1842. Name 41 has the same local text as
            // Formula but is a different XName because the namespace differs.
            XmlName39 = XName.Get(StringTable.jbq(10866), StringTable.jbq(1842));
            XmlName40 = XName.Get(StringTable.jbq(10882), StringTable.jbq(1842));
            XmlName41 = XName.Get(StringTable.jbq(10250), StringTable.jbq(1842));
            XmlName42 = XName.Get(StringTable.jbq(10898), StringTable.jbq(1842));
            XmlName43 = XName.Get(StringTable.jbq(10906), StringTable.jbq(1842));
            XmlName44 = XName.Get(StringTable.jbq(1270), StringTable.jbq(1842));
            ExternalData = XName.Get(StringTable.jbq(10916), StringTable.jbq(1842));
            XmlName46 = XName.Get(StringTable.jbq(4286), StringTable.jbq(1842));
            // From name 47 the namespace returns to entry 4318, after the run under entry 1842
            // ends with name 46.
            XmlName47 = XName.Get(StringTable.jbq(10942), StringTable.jbq(4318));
            XmlName48 = XName.Get(StringTable.jbq(10970), StringTable.jbq(4318));
            XmlName49 = XName.Get(StringTable.jbq(10996), StringTable.jbq(4318));
            XmlName50 = XName.Get(StringTable.jbq(11032), StringTable.jbq(4318));
            XmlName51 = XName.Get(StringTable.jbq(11082), StringTable.jbq(4318));
            XmlName52 = XName.Get(StringTable.jbq(11106), StringTable.jbq(4318));
            XmlName53 = XName.Get(StringTable.jbq(11128), StringTable.jbq(4318));
            XmlName54 = XName.Get(StringTable.jbq(11152), StringTable.jbq(4318));
            // Same local text as Text and KindAttribute, under the namespace from entry 11174. The three
            // are three distinct names, so one cannot stand in for another in a lookup.
            ShapeText = XName.Get(StringTable.jbq(702), StringTable.jbq(11174));
            // Names 56 to 62 share the namespace from entry 11314. AnchorColumn and AnchorRow reuse
            // the local text of name 31 and Row but match different nodes.
            XmlName56 = XName.Get(StringTable.jbq(11284), StringTable.jbq(11314));
            XmlName57 = XName.Get(StringTable.jbq(11452), StringTable.jbq(11314));
            StartAnchor = XName.Get(StringTable.jbq(11482), StringTable.jbq(11314));
            EndAnchor = XName.Get(StringTable.jbq(11494), StringTable.jbq(11314));
            AnchorColumn = XName.Get(StringTable.jbq(10696), StringTable.jbq(11314));
            AnchorRow = XName.Get(StringTable.jbq(10256), StringTable.jbq(11314));
            Picture = XName.Get(StringTable.jbq(11502), StringTable.jbq(11314));
            // Names 63 to 65 leave the entry 11314 group and use entry 4318 again.
            XmlName63 = XName.Get(StringTable.jbq(11516), StringTable.jbq(4318));
            XmlName64 = XName.Get(StringTable.jbq(11546), StringTable.jbq(4318));
            XmlName65 = XName.Get(StringTable.jbq(11574), StringTable.jbq(4318));
            // These last two take no namespace argument. KindAttribute has the same local text as
            // Text, but one is unqualified and the other qualified, so they are not equal.
            ReferenceAttribute = XName.Get(StringTable.jbq(572));
            KindAttribute = XName.Get(StringTable.jbq(702));
        }

        /// <summary>
        /// Returns the table entry typed as object, so callers must cast it to string themselves.
        /// The index must be one the table accepts, as with the literal indexes used above.
        /// </summary>
        internal static object LookupText(int index)
        {
            return StringTable.jbq(index);
        }

        /// <summary>
        /// Both arguments are cast to string, so passing any other type throws InvalidCastException
        /// before XName.Get runs. For the same pair of strings, the result is the same instance the
        /// static constructor would produce, so it compares equal to the fields by reference.
        /// </summary>
        internal static object CreateQualifiedName(object localName, object namespaceName)
        {
            return XName.Get((string) localName, (string) namespaceName);
        }

        /// <summary>
        /// The single string is parsed as an expanded name. For example, "{x}y" yields local name y
        /// in namespace x, and "y" alone yields y with no namespace. A non-string argument fails
        /// the cast.
        /// </summary>
        internal static object CreateName(object expandedName)
        {
            return XName.Get((string) expandedName);
        }
    }
}
