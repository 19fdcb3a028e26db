/*
 * Reads the settings of one template element from the XML that surrounds it, all within the
 * constructor. It finds the enclosing paragraph and row, and takes the table that holds that row.
 * For a paragraph sitting directly in a text body with no row, it works out IsEnabled from the
 * paragraph's source element and, at the default level, from the enclosing list, its link path and
 * the body's tag. Last, it picks the names in Values: explicit parameters first, else an id of the
 * typed source, the row or the paragraph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Templating
{
    /// <summary>
    /// Настройки одного элемента шаблона, прочитанные из его xml-описания
    /// </summary>
    internal sealed partial class XmlSettingsReader
    {
        /// <summary>
        /// Where the settings come from: a page's text part (the default), or the part linked from
        /// a page. TemplateEngine names the same two levels TEXT and LINKED.
        /// </summary>
        public enum SettingsLevel
        {
            Primary,
            Secondary,
            /// <summary>
            /// Primary is 0, the default value, which the constructor tests with
            /// default(SettingsLevel). TEXT and LINKED share the values of Primary and Secondary.
            /// </summary>
            TEXT = Primary,
            LINKED = Secondary
        }

        public readonly XElement Root;
        public readonly XElement Container;
        public readonly bool IsEnabled;
        /// <summary>
        /// Set only when the source is a TypedElement&lt;ChartExpander&gt;, otherwise null.
        /// </summary>
        public readonly ChartExpander Owner;
        /// <summary>
        /// Stays 0 unless the body's tag carries the index attribute.
        /// </summary>
        public readonly int Index;
        public readonly XElement Group;
        public readonly XElement Item;
        public readonly XElement Ancestor;
        public readonly List<XElement> Ancestors;
        public readonly SettingsLevel Level;
        public readonly string[] Values;
        internal readonly string[] Defaults;
        /// <summary>
        /// True whenever no explicit names were passed, even though Values then holds a generated
        /// id.
        /// </summary>
        internal readonly bool HasNoKeys;

		/// <summary>
		/// True when the tag has an ElementName child. A null tag gives false.
		/// </summary>
		private static bool TagIsCollection(XElement tag)
		{
			if (tag != null)
				return tag.Element(XmlNames2.ElementName) != null;
			else return false;
		}

		/// <summary>
		/// True when the tag has a content or item child. A null tag gives false.
		/// </summary>
		private static bool TableIsSubtable(XElement tag)
		{
			if (tag != null)
				return (tag.Element(XmlNames2.ContentName) != null) || (tag.Element(XmlNames2.ItemName) != null);
			else return false;
		}

		/// <summary>
		/// Читает настройки элемента шаблона
		/// </summary>
		/// <param name="elemFmt">Элемент xml-шаблона</param>
		/// <param name="tableParams">Имена, заданные для элемента явно</param>
		/// <param name="source">Источник данных элемента</param>
		/// <param name="level">Уровень настроек</param>
		public XmlSettingsReader(XElement elemFmt, string[] tableParams, SourceElement source, SettingsLevel level)
        {
            Root = elemFmt;
            Level = level;

            TypedElement<ChartExpander> typed = source as TypedElement<ChartExpander>;
            Owner = typed != null ? typed.Payload : null;

            // Ancestors() yields the nearest parent first. Reversing it puts the root at index 0.
            Ancestors = elemFmt.Ancestors().Reverse().ToList();
            Container = PackageHelper.FindAncestor(elemFmt, XmlNames2.ParagraphName);
            Group = PackageHelper.FindAncestor(elemFmt, XmlNames2.RowName);

            if (Group != null)
            {
                // Item is the table above the row. It stays null when there is no row.
                Item = PackageHelper.FindAncestor(Group, XmlNames2.TableName);
            }
            else if (Container != null && Container.Parent.Name == XmlNames2.TextBodyName)
            {
                XElement elemXslt = Container.Element(XmlNames2.SourceName);
                // At the secondary level, only a subtable source enables the element.
                if (level != default(SettingsLevel))
                {
                    IsEnabled = TableIsSubtable(elemXslt);
                }
                else
                {
                    // Container.Parent is the text body, and the element above it must be a list.
                    XElement list = Container.Parent.Parent;
                    XElement attribute = list.Element(XmlNames2.AttributeName);
                    XElement link = attribute != null ? attribute.Element(XmlNames2.LinkName) : null;
                    XElement path = link != null ? link.Element(XmlNames2.PathName) : null;
                    // Each step yields null when the one before it is missing, so kind is null
                    // without a full attribute/link/path chain.
                    XAttribute kind = path != null ? path.Attribute(StringTable.jbq(986)) : null;
                    XElement tag = Container.Parent.Element(XmlNames2.SourceName);

                    bool isCollection = TagIsCollection(elemXslt) || TagIsCollection(tag);
                    bool isSubtable = TableIsSubtable(elemXslt);

                    // Enabled inside a list either for a subtable, or for a non-collection whose
                    // link path has no kind or the one fixed kind.
                    IsEnabled = list.Name == XmlNames2.ListName
                        && (isSubtable || (!isCollection && path != null && (kind == null || kind.Value == StringTable.jbq(1226))));

                    if (tag != null)
                    {
                        XAttribute index = tag.Attribute(StringTable.jbq(976));
                        if (index != null)
                            Index = PackageHelper.ParseDigits(index.Value);
                    }
                }
            }

            // Fourth level from the root, or null when the element has fewer than four ancestors.
            Ancestor = Ancestors.Count > 3 ? Ancestors[3] : null;

            Defaults = tableParams;
            if (tableParams != null)
                Values = tableParams;
            else if (typed != null)
                Values = new string[] { PackageHelper.UniqueId(source) };
            else if (Group != null)
                Values = new string[] { PackageHelper.UniqueId(Group) };
            else if (IsEnabled)
                Values = new string[] { PackageHelper.UniqueId(Container) };
            else
                Values = new string[] { };

            HasNoKeys = tableParams == null;
        }
    }
}
