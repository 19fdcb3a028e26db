/*
 * Models Word elements whose w:rsidR attribute holds cell-range references: each element is split
 * into one element per range and can be cloned with its range shifted by rows or columns. The same
 * code also picks the render rules that apply to a given value type and caches that choice. It
 * joins enumerable values into one string when the format carries a known prefix. It hands an
 * empty or true value under a known metadata key to the templater, together with the tag's nested
 * tags. ResponsiveImage instances created from one call share a single StringBuilder, so each
 * write clears it before formatting a range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Templating
{
    internal sealed class ResponsiveImage
    {
        private readonly XElement root;
        internal readonly RangeReference Scaler;
        private readonly StringBuilder sb;

        private static readonly ResponsiveImage[] _empty = new ResponsiveImage[0];

        private ResponsiveImage(XElement element, RangeReference reference, StringBuilder stringBuilder)
        {
            root = element;
            Scaler = reference;
            sb = stringBuilder;
        }

        /// <summary>
        /// Splits the space-separated attribute into ranges and returns one candidate per range, in
        /// order. For a value with three ranges, the element is followed by two copies, and the
        /// candidates map to the element and those copies. The copies still hold the whole
        /// attribute until WriteAttribute rewrites each of them.
        /// </summary>
        public static ResponsiveImage[] ParseCandidates(XElement parentNode, PackagePart part, StringBuilder stringBuilder)
        {
            var attribute = parentNode.Attribute("w:rsidR");
            // Returns the shared empty array, so callers must not write into the result.
            if (attribute == null)
                return _empty;

            var ranges = attribute.Value.Split(' ');
            var candidates = new ResponsiveImage[ranges.Length];

            candidates[0] = new ResponsiveImage(parentNode, RangeReference.ParseQualified((str => part), part, ranges[0]),
                                            stringBuilder);

            for (int i = 1; i < candidates.Length; i++)
            {
                // Because the element already has a parent, AddAfterSelf inserts a copy. Moving
                // parentNode onto that copy makes the next copy land after it, which keeps
                // document order equal to range order.
                parentNode.AddAfterSelf(parentNode);
                parentNode = parentNode.NextNode as XElement;

                candidates[i] = new ResponsiveImage(parentNode, RangeReference.ParseQualified((str => part), part, ranges[i]), stringBuilder);
            }

            return candidates;
        }

        public void WriteAttribute()
        {
            // The builder is shared by every candidate and clone, so it is emptied before each
            // range is formatted.
            sb.Length = 0;
            Scaler.AppendTo(sb);
            root.SetAttributeValue("w:rsidR", sb.ToString());
        }

        /// <summary>
        /// Adds nothing when counter is 0 or less. Clones go into bags from the largest offset
        /// down, so for counter 3 and length 2 the order is +6, +4, +2, even though the document
        /// order is ascending.
        /// </summary>
        public void AddScaledLinear(int counter, int length, List<ResponsiveImage> bags)
        {
            // Counts down and inserts each clone directly after the root, so the clones end up in
            // ascending offset order. For example, counter 3 and length 2 gives the order root,
            // +2, +4, +6 rows.
            for (int index = counter - 1; index >= 0; --index)
            {
                root.AddAfterSelf(root);
                var xElement = root.NextNode as XElement;

                // The offset is (index + 1) × length, so index 0 with length 2 shifts by 2 rows
                // and never by 0.
                var partObject = Scaler.ShiftRows((index + 1)*length);
                sb.Length = 0;
                partObject.AppendTo(sb);
                xElement.SetAttributeValue("w:rsidR", sb.ToString());
                bags.Add(new ResponsiveImage(xElement, partObject, sb));
            }
        }

        /// <summary>
        /// Works the same way as AddScaledLinear, but shifts columns instead of rows.
        /// </summary>
        public void AddScaledStep(int counter, int length, List<ResponsiveImage> bags)
        {
            for (int index = counter - 1; index >= 0; --index)
            {
                root.AddAfterSelf(root);
                var xElement = root.NextNode as XElement;

                var part = Scaler.ShiftColumns((index + 1) * length);
                sb.Length = 0;
                part.AppendTo(sb);
                xElement.SetAttributeValue("w:rsidR", sb.ToString());
                bags.Add(new ResponsiveImage(xElement, part, sb));
            }
        }
    }

    internal sealed class ComponentRegistry : TemplateRuleSet
    {
        private readonly RegistryEntry[] references;
        private readonly Dictionary<Type, object> dictionary;

        public ComponentRegistry(IEnumerable<IRowFiller> formatters)
        {
            dictionary = new Dictionary<Type, object>();

            // Creates one entry per formatter and per type T of each IRenderRule<T> it implements.
            // A formatter that implements two such interfaces therefore yields two entries.
            references = formatters.SelectMany(formatter => GetByReferenceArguments(formatter),
                                               (formatter, type) => new RegistryEntry(formatter, type)).ToArray();
        }

        private static IEnumerable<Type> GetByReferenceArguments(IRowFiller references)
        {
            Type[] interfaces = references.GetType().GetInterfaces();

            IEnumerable<Type> renderRules = interfaces.Where(
                @interface => @interface.IsGenericType
                              && @interface.GetGenericTypeDefinition() == typeof(IRenderRule<>));

            return renderRules.Select(@interface => @interface.GetGenericArguments()[0]);
        }

        /// <summary>
        /// Matches entries whose rule type is T0 or a base or interface of T0. It keeps those whose
        /// formatter casts to IRenderRule&lt;T0&gt;. The same formatter can be listed twice when
        /// two of its rule types both match.
        /// </summary>
        public IEnumerable<IRenderRule<T0>> GetComponents<T0>()
        {
            object obj;

            Type key = typeof (T0);
            if (this.dictionary.TryGetValue(key, out obj))
                return obj as List<IRenderRule<T0>>;

            var list = new List<IRenderRule<T0>>();
            foreach (var reference in references)
            {
                if (reference.ComponentType.IsAssignableFrom(key))
                {
                    IRenderRule<T0> rule = reference.Component as IRenderRule<T0>;
                    if (rule != null)
                        list.Add(rule);
                }
            }

            // The list is cached per type, and later calls return this same instance.
            this.dictionary[key] = list;
            return list;
        }

        private class RegistryEntry
        {
            public readonly IRowFiller Component;
            public readonly Type ComponentType;

            public RegistryEntry(IRowFiller formatter, Type type)
            {
                this.Component = formatter;
                this.ComponentType = type;
            }
        }
    }

    internal sealed class PrefixedStringFormatter : IValueConverter
    {
        public object ConvertValue(object value, string format)
        {
            IEnumerable enumerable = value as IEnumerable;
            // The format is treated as a prefix, the separator and one trailing character. The
            // separator is taken from between them and joins the items. Any other value, or a
            // format that is only the prefix, is returned unchanged.
            if (enumerable != null && format.StartsWith(StringTable.jbq(13154), StringComparison.OrdinalIgnoreCase) && format.Length > StringTable.jbq(13154).Length)
            {
                // The separator is the text between the prefix and the final character. With a
                // 10-character format and a 5-character prefix, it is the 4 characters starting at
                // index 5. A string value is also IEnumerable, so its characters get joined.
                string separator = format.Substring(StringTable.jbq(13154).Length, format.Length - StringTable.jbq(13154).Length - 1);
                return string.Join<object>(separator, enumerable.Cast<object>());
            }
            return value;
        }
    }

    internal sealed class NestedTagHandler : HandlerContract
    {
        private string tagName;

        public NestedTagHandler()
            : this('.')
        {
        }

        public NestedTagHandler(char tagNameSeparator)
        {
            // The separator marks nested tags. With the default '.', tag "item" matches
            // "item.name".
            this.tagName = tagNameSeparator.ToString();
        }

        public ELVIVEX.Templater.Handled Handle(object value, string metadata, string tag, int position, ELVIVEX.Templater.ITemplater templater)
        {
            if (position != -1)
                return ELVIVEX.Templater.Handled.Nothing;
            if (!metadata.Equals(StringTable.jbq(13168), StringComparison.OrdinalIgnoreCase))
                return ELVIVEX.Templater.Handled.Nothing;

            IEnumerable enumerable = value as IEnumerable;
            // Continues only for null, DBNull, an empty enumerable such as an empty string, or
            // true. False, a non-empty enumerable, and any other value all stop here.
            if (value != null && value != System.DBNull.Value)
            {
                if (enumerable == null || enumerable.Cast<object>().Any())
                {
                    if (!(value is bool) || !(bool)value)
                        return ELVIVEX.Templater.Handled.Nothing;
                }
            }

            string prefix = string.Concat(tag, tagName);
            IEnumerable<string> nestedTags = templater.Tags.Where(it => it.StartsWith(prefix, StringComparison.Ordinal));
            // Union removes duplicate tag names. If the templater reports that the resize to 0
            // failed, the value is left unhandled.
            if (!templater.Resize((IEnumerable<string>)
                    ((IEnumerable<string>)
                    new string[1]
                         {
                             tag
                         }).Union(nestedTags).ToArray(), 0))
                return ELVIVEX.Templater.Handled.Nothing;

            return ELVIVEX.Templater.Handled.NestedTags;
        }
    }
}
