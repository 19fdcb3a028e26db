/*
 * Keeps a workbook's shared string table in memory while template tags in cells are replaced, and
 * writes the table back to its package part on Dispose. The constructor loads every string item in
 * document order, so each item's list position equals the number that cells store to refer to it.
 * New items are appended with the next number from uniqueCount. Cell helpers read text through
 * ResolveCellValue, then put a value where the tag stood in one of three ways: in place, in inline
 * text, or by pointing the cell at a new or reused shared item. Escapes matched by EscapePattern
 * are decoded when text is read and marked when text is written. All helpers share one
 * StringBuilder and one single-slot array, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Templating
{
    internal sealed partial class SharedStringTable : IDisposable
    {
        #region Static fields

        /// <summary>
        /// Numbers and references are formatted with this culture, so the written values don't
        /// depend on the thread's culture.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// These are cell kind values whose value element holds the text itself. ResolveCellValue
        /// decodes such values directly and treats any other non-null kind as an index into items.
        /// </summary>
        private static readonly HashSet<string> Kinds = new HashSet<string>(new[]
        {
            StringTable.jbq(27734),
            StringTable.jbq(29198),
            StringTable.jbq(27740),
            StringTable.jbq(29176)
        });

        /// <summary>
        /// DecodeEscapes and EncodeEscapes both use this pattern, but a match only counts when the
        /// character right after it is an underscore.
        /// </summary>
        private static readonly Regex EscapePattern = new Regex(StringTable.jbq(29204), RegexOptions.Compiled);

        #endregion

        #region Instance data

        /// <summary>
        /// String items in table order. An item's position equals its reference number, because
        /// every add also increments uniqueCount. This stays null when no part was found.
        /// </summary>
        private readonly List<StringItem> items;

        private readonly CancellationToken cancellation;

        /// <summary>
        /// The number given to the next added item. After the constructor it stays equal to
        /// items.Count, and Dispose writes it as both count attributes.
        /// </summary>
        private int uniqueCount;

        /// <summary>
        /// The loaded table XML. It is null when no part was found, which makes Dispose do nothing.
        /// </summary>
        private readonly XDocument document;

        private readonly PackagePart part;

        /// <summary>
        /// FormatValue and ReadSharedItem set this flag; Dispose rewrites the part only while it is
        /// true.
        /// </summary>
        private bool changed;

        /// <summary>
        /// Reused to pass a single element to PackageHelper.ReplaceInRuns without allocating an
        /// array per call.
        /// </summary>
        private readonly XElement[] singleElement = new XElement[1];

        /// <summary>
        /// Holds items added by this instance, keyed by their text, so a repeated value reuses one
        /// reference. Loaded items are never registered here, so a new value is not matched to an
        /// original entry.
        /// </summary>
        private readonly Dictionary<string, StringItem> byText = new Dictionary<string, StringItem>();

        /// <summary>
        /// Maps a run hash to the first StringKey built with it. Later items with an equal hash are
        /// given that same key.
        /// </summary>
        private readonly Dictionary<int, StringKey> keys = new Dictionary<int, StringKey>();

        /// <summary>
        /// A scratch buffer shared by every helper. Each helper resets Length to 0 first, so a
        /// result must be taken with ToString before the next call.
        /// </summary>
        private readonly StringBuilder builder = new StringBuilder(4 * 1024);

        #endregion

        /// <summary>
        /// findParts receives a content name, and only the first part it returns is loaded. Without
        /// a part, document and items stay null.
        /// </summary>
        public SharedStringTable(Func<string, IEnumerable<PackagePart>> findParts, CancellationToken cancellation)
        {
            this.cancellation = cancellation;
            part = findParts(StringTable.jbq(28968)).FirstOrDefault();
            if (part == null)
            {
                return;
            }

            document = PackageHelper.LoadDocument(part);
            // The count attribute only sizes the list; the count actually used is taken from the
            // items loaded below.
            var countAttribute = document.Root.Attribute(StringTable.jbq(29126));
            if (countAttribute != null)
            {
                uniqueCount = PackageHelper.ParseDigits(countAttribute.Value);
            }

            // The capacity leaves room for about as many new entries as the original count. If the
            // count attribute is missing, the capacity starts at 0.
            items = new List<StringItem>(uniqueCount * 2);
            var index = 0;
            // Each item gets its zero-based position as its reference, which is the same number
            // cells use to point at it.
            foreach (var element in document.Descendants(XmlNames.StringItem))
            {
                items.Add(new StringItem(element, (index++).ToString(Invariant), builder));
            }

            // New entries are numbered after the loaded ones, with or without the count attribute.
            uniqueCount = index;
        }

        /// <summary>
        /// Decodes escapes in the element's value, which joins the text of all its descendants.
        /// </summary>
        public string ReadText(XElement element)
        {
            return DecodeEscapes(element.Value, builder);
        }

        /// <summary>
        /// Resolves a cell's display text in a fixed order. Inline text comes first. A missing
        /// value element gives an empty string. A null or listed kind returns the value itself. Any
        /// other kind reads the shared item whose index the value holds.
        /// </summary>
        public string ResolveCellValue(PartBuilder.SegmentEntry entry)
        {
            if (entry.InlineStringElement != null)
            {
                return ReadText(entry.InlineStringElement);
            }

            if (entry.ValueElement == null)
            {
                return string.Empty;
            }

            var value = entry.ValueElement.Value;
            var kind = entry.Kind;
            if (kind == null || Kinds.Contains(kind))
            {
                return DecodeEscapes(value, builder);
            }

            // A value that is not all digits can't be an index, so the value element is dropped
            // and the cell reads as empty.
            int index;
            if (PackageHelper.TryParseDigits(0, value, value.Length, out index))
            {
                return ReadSharedItem(index);
            }

            entry.ValueElement = null;
            return string.Empty;
        }

        /// <summary>
        /// Rebuilds text with escapes resolved. last marks where the next stretch of the original
        /// text that hasn't been copied yet begins.
        /// </summary>
        internal static string DecodeEscapes(string text, StringBuilder builder)
        {
            // When the marker substring is absent, the text is returned as is and the regex and
            // builder are never touched.
            if (!text.Contains(StringTable.jbq(29152)))
            {
                return text;
            }

            var matches = EscapePattern.Matches(text);
            var count = matches.Count;
            if (count == 0)
            {
                return text;
            }

            builder.Length = 0;
            var last = 0;
            for (var i = 0; i < count; i++)
            {
                var match = matches[i];
                var end = match.Index + match.Value.Length;
                // A match not followed by an underscore is left alone. Because last doesn't move,
                // a later Append copies it unchanged.
                if (end >= text.Length || text[end] != '_')
                {
                    continue;
                }

                builder.Append(text, last, match.Index - last);
                // This is the paired form. When the match equals the marker that EncodeEscapes
                // inserts and another match follows, that next match is copied literally instead
                // of being decoded.
                if (match.Value == StringTable.jbq(29160) && i + 1 < count)
                {
                    match = matches[++i];
                    builder.Append(match.Value);
                }
                else
                {
                    int code;
                    // The characters after the first two are read as hex. For example, a match
                    // ending in 0041 gives code 65 and appends 'A'. When parsing fails, the match
                    // is copied unchanged.
                    if (int.TryParse(match.Value.Substring(2), NumberStyles.HexNumber, Invariant, out code))
                    {
                        builder.Append((char)code);
                        // The closing underscore belongs to the escape, so it is skipped too.
                        last = end + 1;
                        continue;
                    }
                    else
                    {
                        builder.Append(match.Value);
                    }
                }

                // After a literal copy, last points just past the copied match, so the underscore
                // after it is kept from the original text.
                last = match.Index + match.Value.Length;
            }

            // Copies everything after the last consumed match.
            builder.Append(text, last, text.Length - last);
            return builder.ToString();
        }

        /// <summary>
        /// Protects text that would otherwise be decoded later. Before each match followed by an
        /// underscore it inserts the marker that DecodeEscapes recognises, so that match is copied
        /// literally when read back.
        /// </summary>
        internal static string EncodeEscapes(string text, StringBuilder builder)
        {
            if (!text.Contains(StringTable.jbq(29152)))
            {
                return text;
            }

            var matches = EscapePattern.Matches(text);
            var count = matches.Count;
            if (count == 0)
            {
                return text;
            }

            var last = 0;
            builder.Length = 0;
            for (var i = 0; i < count; i++)
            {
                var match = matches[i];
                var end = match.Index + match.Value.Length;
                if (end >= text.Length || text[end] != '_')
                {
                    continue;
                }

                builder.Append(text, last, match.Index - last);
                last = match.Index + match.Value.Length;
                builder.Append(StringTable.jbq(29160));
                builder.Append(match.Value);
            }

            builder.Append(text, last, text.Length - last);
            return builder.ToString();
        }

        /// <summary>
        /// Returns an item's text and caches it. Plain items and items that already have a key
        /// return their stored text. Multi-run items join the raw run values without decoding
        /// escapes.
        /// </summary>
        private string GetItemText(int index)
        {
            var item = items[index];
            if (item.isLastItem || item.key != null)
            {
                return item.text;
            }

            var runs = new string[item.GetRuns().Length];
            for (var i = 0; i < item.GetRuns().Length; i++)
            {
                runs[i] = item.GetRuns()[i].Value;
            }

            // The hash is a plain sum of the run hash codes, so it ignores run order and different
            // run lists can share one key; Matches below separates a real match from a collision.
            var hash = StringKey.ComputeHash(runs);
            StringKey key;
            // The first item with this hash owns the new key, and its reference is reset to its
            // index.
            if (!keys.TryGetValue(hash, out key))
            {
                item.key = key = new StringKey(runs, hash, builder);
                item.reference = index.ToString(Invariant);
                keys.Add(hash, key);
                return item.text = key.joinedText;
            }

            // On a hash collision the item still takes the existing key. The key then only makes
            // later calls return the text cached below.
            item.key = key;
            if (key.Matches(runs))
            {
                return item.text = key.joinedText;
            }

            // The hash matched but the runs differ, so the text is joined here instead of being
            // taken from the key.
            builder.Length = 0;
            for (var i = 0; i < runs.Length; i++)
            {
                builder.Append(runs[i]);
            }

            item.text = builder.ToString();
            return item.text;
        }

        /// <summary>
        /// Reading a shared item marks the table changed, so Dispose rewrites the part even when
        /// nothing was replaced.
        /// </summary>
        private string ReadSharedItem(int index)
        {
            changed = true;
            return GetItemText(index);
        }

        /// <summary>
        /// Replaces tag with the formatted value inside the runs of one element, whatever the
        /// value's type.
        /// </summary>
        public void SetElementText(XElement element, string tag, object value)
        {
            bool isText, isError;
            var text = FormatValue(value, out isText, out isError);
            singleElement[0] = element;
            PackageHelper.ReplaceInRuns(singleElement, tag, text, false, builder);
        }

        /// <summary>
        /// Puts a formatted value where tag stands in a cell. Inline text, and cells without a kind
        /// or value element, are edited in place. Shared cells are pointed at a new or reused item,
        /// so the original item is never modified.
        /// </summary>
        public void SetCellValue(PartBuilder.SegmentEntry entry, string tag, object value)
        {
            bool isText, isError;
            var text = FormatValue(value, out isText, out isError);
            var element = entry.ValueElement;
            if (entry.InlineStringElement != null)
            {
                // Tag and text are escaped the same way, so the tag can be found in the stored,
                // escaped runs.
                var encodedTag = EncodeEscapes(tag, builder);
                var encodedText = EncodeEscapes(text, builder);
                PackageHelper.ReplaceInRuns(entry.InlineStringElement.Elements(XmlNames.Text).ToArray(), encodedTag, encodedText, false, builder);
                return;
            }

            if (entry.Kind == null || element == null)
            {
                singleElement[0] = element;
                PackageHelper.ReplaceInRuns(singleElement, tag, text, false, builder);
                return;
            }

            var index = PackageHelper.ParseDigits(element.Value);
            var current = GetItemText(index);
            // Here the whole cell is the tag. A non-text value is written directly and the kind
            // becomes the error kind or null; for example, 42 gives the value "42" and no kind.
            // Empty text clears the cell.
            if (current == tag)
            {
                if (!isText)
                {
                    element.Value = text;
                    entry.Kind = isError ? StringTable.jbq(28382) : null;
                    return;
                }

                if (text == string.Empty)
                {
                    entry.Kind = null;
                    entry.ValueElement = null;
                    return;
                }
            }

            var encoded = EncodeEscapes(text, builder);
            var source = items[index];
            StringItem item;
            string reference;
            if (!source.isLastItem)
            {
                reference = uniqueCount.ToString(Invariant);
                item = new StringItem(new XElement(source.Element), reference, builder);
                var runs = item.GetRuns();
                PackageHelper.ReplaceInRuns(runs, tag, encoded, false, builder);
                for (var i = runs.Length - 1; i >= 0; i--)
                {
                    if (runs[i].Value == string.Empty)
                    {
                        runs[i].Parent.Remove();
                    }
                }

                // The new item sits at index uniqueCount before the increment, so
                // GetItemText(uniqueCount - 1) reads it and caches its joined text as the byText
                // key.
                items.Add(item);
                element.Value = reference;
                uniqueCount++;
                var itemText = GetItemText(uniqueCount - 1);
                byText[itemText] = item;
                item.text = itemText;
                return;
            }

            // The tag is the whole plain text, so the cell points either to an earlier item with
            // the same encoded text or to a new plain item.
            if (tag == source.text)
            {
                if (byText.TryGetValue(encoded, out item))
                {
                    element.Value = item.reference;
                    return;
                }

                reference = uniqueCount.ToString(Invariant);
                item = new StringItem(new XElement(XmlNames.StringItem, new XElement(XmlNames.Text, encoded)), reference, builder);
                items.Add(item);
                element.Value = reference;
                uniqueCount++;
                byText[encoded] = item;
                return;
            }

            // Only the first occurrence of the tag is replaced, and the tag must occur in the
            // text. For example, text "Total: {x}" with tag "{x}" and value "42" gives position 7
            // and "Total: 42".
            var position = source.text.IndexOf(tag, StringComparison.Ordinal);
            var replaced = string.Concat(source.text.Substring(0, position), encoded, source.text.Substring(position + tag.Length));
            if (byText.TryGetValue(replaced, out item))
            {
                element.Value = item.reference;
                return;
            }

            reference = uniqueCount.ToString(Invariant);
            item = new StringItem(new XElement(XmlNames.StringItem, new XElement(XmlNames.Text, replaced)), reference, builder);
            items.Add(item);
            element.Value = reference;
            uniqueCount++;
            byText[replaced] = item;
        }

        /// <summary>
        /// Sets the whole cell from a value rather than replacing a tag. An inline string is kept
        /// only when the cell's kind is one particular kind from the listed set.
        /// </summary>
        public void SetCellStringValue(PartBuilder.SegmentEntry entry, object value)
        {
            bool isText, isError;
            var text = FormatValue(value, out isText, out isError);
            var inline = entry.Kind == StringTable.jbq(29176) ? entry.InlineStringElement : null;
            // Non-text values are written directly into the value element, and any inline string
            // is dropped.
            if (!isText)
            {
                entry.Kind = isError ? StringTable.jbq(28382) : null;
                if (entry.ValueElement == null)
                {
                    entry.ValueElement = new XElement(XmlNames.Value);
                }

                entry.ValueElement.Value = text;
                entry.InlineStringElement = null;
                return;
            }

            if (inline != null)
            {
                inline.SetElementValue(XmlNames.Text, text);
                return;
            }

            // Empty text removes the value, so no shared item is added.
            if (text == string.Empty)
            {
                entry.Kind = null;
                entry.ValueElement = null;
                return;
            }

            // The kind set here is the same one every other path uses when it stores a shared
            // reference.
            entry.Kind = StringTable.jbq(10280);
            var encoded = EncodeEscapes(text, builder);
            if (entry.ValueElement == null)
            {
                entry.ValueElement = new XElement(XmlNames.Value);
            }

            StringItem item;
            if (byText.TryGetValue(encoded, out item))
            {
                entry.ValueElement.Value = item.reference;
                return;
            }

            var reference = uniqueCount.ToString(Invariant);
            entry.ValueElement.Value = reference;
            item = new StringItem(new XElement(XmlNames.StringItem, new XElement(XmlNames.Text, encoded)), reference, builder);
            items.Add(item);
            // The item's text holds the unescaped value, while byText is keyed by the escaped form
            // that the lookup above uses.
            item.text = text;
            uniqueCount++;
            byText[encoded] = item;
        }

        /// <summary>
        /// Removes tag from a cell and moves the remaining text into a new formula element, then
        /// clears the value and inline string. For example, text "Hello {x}!" with tag "{x}" leaves
        /// "Hello !". The tag must occur in the text.
        /// </summary>
        public void RemoveCellValue(PartBuilder.SegmentEntry entry, string tag)
        {
            entry.FormulaElement = new XElement(XmlNames.Formula);
            if (entry.Kind != null)
            {
                // The text comes from the inline string when there is one, otherwise from the
                // shared item that the value indexes.
                var text = entry.InlineStringElement == null
                    ? GetItemText(PackageHelper.ParseDigits(entry.ValueElement.Value))
                    : entry.InlineStringElement.Value;
                entry.Kind = null;
                if (text == tag)
                {
                    entry.FormulaElement.Value = string.Empty;
                }
                else
                {
                    var position = text.IndexOf(tag, StringComparison.Ordinal);
                    entry.FormulaElement.Value = text.Substring(0, position) + text.Substring(position + tag.Length);
                }
            }
            else
            {
                // For cells without a kind, the tag is replaced with nothing in the new element's
                // runs.
                singleElement[0] = entry.FormulaElement;
                PackageHelper.ReplaceInRuns(singleElement, tag, string.Empty, false, builder);
            }

            entry.ValueElement = null;
            entry.InlineStringElement = null;
        }

        /// <summary>
        /// Gives a cell a new shared item built from the given runs and numbered uniqueCount.
        /// Unlike SetCellStringValue it doesn't check byText, so equal text still gets its own
        /// item.
        /// </summary>
        public void AddNewString(PartBuilder.SegmentEntry entry, XElement[] runs)
        {
            var reference = uniqueCount.ToString(Invariant);
            entry.InlineStringElement = null;
            if (entry.ValueElement == null)
            {
                entry.ValueElement = new XElement(XmlNames.Value);
            }

            entry.ValueElement.Value = reference;
            entry.Kind = StringTable.jbq(10280);
            var item = new StringItem(new XElement(XmlNames.StringItem, runs), reference, builder);
            items.Add(item);
            // Rich runs have no cached text, so GetItemText joins them when they are first read. A
            // single run counts as plain text and keeps the text its constructor decoded.
            if (!item.isLastItem)
                item.text = null;
            uniqueCount++;
        }

        /// <summary>
        /// Works like AddNewString, but for a bare value element. The element receives the new
        /// reference and its parent receives the kind attribute, so the element must have a parent.
        /// </summary>
        public void AppendRichText(XElement element, XElement[] runs)
        {
            var reference = uniqueCount.ToString(Invariant);
            element.SetValue(reference);
            element.Parent.SetAttributeValue(XmlNames.KindAttribute, StringTable.jbq(10280));
            var item = new StringItem(new XElement(XmlNames.StringItem, runs), reference, builder);
            items.Add(item);
            if (!item.isLastItem)
                item.text = null;
            uniqueCount++;
        }

        /// <summary>
        /// Turns a value into cell text with invariant formatting and reports whether it is text or
        /// an error. Every call marks the table changed.
        /// </summary>
        private string FormatValue(object value, out bool isText, out bool isError)
        {
            changed = true;
            isText = value == null || value is string;
            isError = false;
            if (isText)
            {
                return value as string ?? string.Empty;
            }

            switch (value)
            {
                case decimal decimalValue:
                    return decimalValue.ToString(Invariant);
                case double doubleValue:
                    // NaN and infinities are flagged and written as an error value in place of a
                    // number.
                    if (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
                    {
                        isError = true;
                        return StringTable.jbq(28470);
                    }
                    return doubleValue.ToString(Invariant);
                case float floatValue:
                    if (float.IsNaN(floatValue) || float.IsInfinity(floatValue))
                    {
                        isError = true;
                        return StringTable.jbq(28470);
                    }
                    return floatValue.ToString(Invariant);
                case DateTime date:
                    // Dates before 1900 are written as text in the current culture, as the date
                    // alone when there is no time part. Later dates become an OLE Automation
                    // serial, where a time of noon adds .5 to the day number.
                    if (date.Year < 1900)
                    {
                        isText = true;
                        return date.Date == date ? date.ToShortDateString() : date.ToString();
                    }
                    return date.ToOADate().ToString(Invariant);
                // Integer types use ToString. Other types, such as unsigned integers or bool, fall
                // through to the default branch and are written as text.
                case int _:
                case long _:
                case byte _:
                case short _:
                    return value.ToString();
                default:
                    isText = true;
                    return value.ToString();
            }
        }

        /// <summary>
        /// Writes the table back only when something changed and a part was loaded. The XML is
        /// built in a buffer, and the part is opened with FileMode.Create only after the writer
        /// completes, so a cancellation before then leaves the part unchanged.
        /// </summary>
        public void Dispose()
        {
            if (changed && document != null)
            {
                cancellation.ThrowIfCancellationRequested();
                using (var buffer = new SeekableBuffer())
                {
                    using (var writer = XmlWriter.Create(buffer, PackageHelper.WriterSettings))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement(document.Root.Name.LocalName, document.Root.Name.NamespaceName);
                        // Both count attributes are written first from uniqueCount. The loop then
                        // skips their old copies, so neither appears twice.
                        PackageHelper.WriteOptionalAttribute(writer, uniqueCount.ToString(), XName.Get(StringTable.jbq(4460)));
                        PackageHelper.WriteOptionalAttribute(writer, uniqueCount.ToString(), XName.Get(StringTable.jbq(29126)));
                        foreach (var attribute in document.Root.Attributes())
                        {
                            if (attribute.Name.LocalName == StringTable.jbq(4460)
                                || attribute.Name.LocalName == StringTable.jbq(29126))
                            {
                                continue;
                            }

                            writer.WriteAttributeString(attribute.Name.LocalName, attribute.Name.NamespaceName, attribute.Value);
                        }

                        // Items are written in list order, which keeps each reference equal to its
                        // item's position.
                        foreach (var item in items)
                        {
                            item.Element.WriteTo(writer);
                        }

                        cancellation.ThrowIfCancellationRequested();
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                    }

                    using (var stream = part.GetStream(FileMode.Create, FileAccess.Write))
                    {
                        buffer.WriteTo(stream);
                    }
                }
            }

            // Reset so that a second Dispose does nothing.
            changed = false;
        }

        private sealed partial class StringItem
        {
            public readonly XElement Element;
            /// <summary>
            /// True when the element has at most one child node. Such items count as plain text and
            /// are decoded once in the constructor.
            /// </summary>
            public readonly bool isLastItem;
            /// <summary>
            /// Text descendants, found on the first GetRuns call and kept from then on.
            /// </summary>
            private XElement[] runs;
            /// <summary>
            /// GetItemText sets this. A non-null key means the item's text is already cached.
            /// </summary>
            public StringKey key;
            public string text;
            public string reference;

            public StringItem(XElement element, string reference, StringBuilder builder)
            {
                Element = element;
                isLastItem = element.FirstNode == element.LastNode;
                this.reference = reference;
                if (isLastItem)
                {
                    text = DecodeEscapes(Element.Value, builder);
                }
            }

            public XElement[] GetRuns()
            {
                return runs ?? (runs = Element.Descendants(XmlNames.Text).ToArray());
            }
        }

        /// <summary>
        /// Identifies multi-run content by its run values, so items with equal runs share one
        /// joined text.
        /// </summary>
        private class StringKey
        {
            private readonly string[] parts;
            public readonly int hash;
            public readonly string joinedText;

            public StringKey(string[] parts, int hash, StringBuilder builder)
            {
                this.parts = parts;
                this.hash = hash;
                builder.Length = 0;
                for (var i = 0; i < parts.Length; i++)
                {
                    builder.Append(parts[i]);
                }

                joinedText = builder.ToString();
            }

            /// <summary>
            /// A sum of the run hashes, so order doesn't matter. For example, runs ["a","b"] and
            /// ["b","a"] get the same hash, and Matches tells them apart.
            /// </summary>
            public static int ComputeHash(string[] parts)
            {
                var hash = 0;
                for (var i = 0; i < parts.Length; i++)
                {
                    hash += parts[i].GetHashCode();
                }

                return hash;
            }

            /// <summary>
            /// True only when both lists have the same number of runs with equal values in the same
            /// order.
            /// </summary>
            public bool Matches(string[] other)
            {
                if (parts.Length != other.Length)
                {
                    return false;
                }

                for (var i = 0; i < parts.Length; i++)
                {
                    if (parts[i] != other[i])
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
