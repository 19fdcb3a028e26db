namespace Templating
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Packaging;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;
    using ELVIVEX.Templater;

    /// <summary>
    /// Its only state is the names, the escape table and the writer settings built once in the type
    /// initializer, plus the two signature arrays, which every Sign call replaces.
    /// </summary>
    internal static class PackageHelper
	{
		/// <summary>
		/// RelationshipName and ReferenceAttributeName share one namespace string; FindReference
		/// reads ReferenceAttributeName from the elements it finds.
		/// </summary>
		public static readonly XName RelationshipName;
		public static readonly XName XmlSpace;
		public static readonly XName MarkupName;
		public static readonly XName ReferenceAttributeName;
		/// <summary>
		/// ImageReferenceName and DocumentReferenceName are the descendant element names that
		/// FindReference looks for under a container in AttachImage and AttachDocument.
		/// </summary>
		internal static readonly XName ImageReferenceName;
		internal static readonly XName DocumentReferenceName;
		internal static readonly XName ImageRelatedName;
		internal static readonly XName AuxiliaryName;
		/// <summary>
		/// EmptyRootName has no namespace, and its local name is the same table entry that
		/// CreateFinisher uses for the root of a newly created data part.
		/// </summary>
		internal static readonly XName EmptyRootName;
		/// <summary>
		/// Lookup table used only when the library call in EscapeUri throws; characters without an
		/// entry are copied unchanged.
		/// </summary>
		static readonly Dictionary<char, string> UriEscapes;
		/// <summary>
		/// These two arrays are static and not readonly. Sign overwrites them on every call before
		/// passing them to the signature manager, so simultaneous Sign calls share and replace the
		/// same arrays.
		/// </summary>
		static System.Security.Cryptography.Xml.DataObject[] SignatureObjects;
		static System.Security.Cryptography.Xml.Reference[] SignatureReferences;
		/// <summary>
		/// Shared writer settings: character checking is off, so invalid characters are not
		/// rejected at write time, and CloseOutput is false, so closing a writer leaves the
		/// caller's stream open.
		/// </summary>
		internal static readonly XmlWriterSettings WriterSettings;
		static readonly string ExtensionNamespace;
		static readonly XName ExtensionName1;
		static readonly XName ExtensionName2;
		static readonly XName ExtensionName3;
		static readonly XName ExtensionName4;
		static readonly XName ExtensionName5;
		static readonly XName ForeignName;

		static PackageHelper()
		{
			// StringTable.Load is called before any jbq lookup below, and the two other setup
			// calls also run before any field is assigned.
			StringTable.Load();
			Bootstrap.Initialize();
			StartupGuard.Prepare();
			RelationshipName = XName.Get(StringTable.jbq(1514), StringTable.jbq(33962));
			XmlSpace = XName.Get(StringTable.jbq(34818), XNamespace.Xml.NamespaceName);
			MarkupName = XName.Get(StringTable.jbq(16738), StringTable.jbq(34832));
			ReferenceAttributeName = XName.Get(StringTable.jbq(34888), StringTable.jbq(33962));
			ImageReferenceName = XName.Get(StringTable.jbq(34902), StringTable.jbq(11174));
			DocumentReferenceName = XName.Get(StringTable.jbq(34914), StringTable.jbq(34932));
			ImageRelatedName = XName.Get(StringTable.jbq(35050), StringTable.jbq(11174));
			AuxiliaryName = XName.Get(StringTable.jbq(35078), StringTable.jbq(35094));
			EmptyRootName = XName.Get(StringTable.jbq(35224));
			// The table is filled completely in a local and only then published to UriEscapes. It
			// holds 13 ASCII punctuation and space characters, 10 macron vowels, and the 32
			// control characters added by the loop below.
			Dictionary<char, string> values = new Dictionary<char, string>();
			values[' '] = StringTable.jbq(35662);
			values['"'] = StringTable.jbq(35672);
			values['%'] = StringTable.jbq(35682);
			values['<'] = StringTable.jbq(14354);
			values['>'] = StringTable.jbq(14364);
			values['['] = StringTable.jbq(14262);
			values['\\'] = StringTable.jbq(35692);
			values[']'] = StringTable.jbq(14272);
			values['^'] = StringTable.jbq(35702);
			values['`'] = StringTable.jbq(35712);
			values['{'] = StringTable.jbq(14308);
			values['|'] = StringTable.jbq(35722);
			values['}'] = StringTable.jbq(14318);
			values['Ā'] = StringTable.jbq(35732);
			values['ā'] = StringTable.jbq(35748);
			values['Ē'] = StringTable.jbq(35764);
			values['ē'] = StringTable.jbq(35780);
			values['Ī'] = StringTable.jbq(35796);
			values['ī'] = StringTable.jbq(35812);
			values['Ō'] = StringTable.jbq(35828);
			values['ō'] = StringTable.jbq(35844);
			values['Ū'] = StringTable.jbq(35860);
			values['ū'] = StringTable.jbq(35876);
			// Each control character from 0 to 31 gets a table prefix followed by its code
			// formatted with a table format string, so every one of them has an entry.
			for ( int code = 0; code < 32; code++ )
			{
				values[(char)code] = StringTable.jbq(35892) + code.ToString(StringTable.jbq(35898));
			}
			UriEscapes = values;
			// CheckCharacters is off so that text which the XML character rules would reject can
			// still be written; indentation and newline handling are off so the output keeps the
			// input's exact whitespace.
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.CheckCharacters = false;
			settings.CloseOutput = false;
			settings.ConformanceLevel = ConformanceLevel.Document;
			settings.Encoding = Encoding.UTF8;
			settings.Indent = false;
			settings.NewLineHandling = NewLineHandling.None;
			settings.NewLineOnAttributes = false;
			WriterSettings = settings;
			ExtensionNamespace = StringTable.jbq(35298);
			ExtensionName1 = XName.Get(StringTable.jbq(35370), ExtensionNamespace);
			ExtensionName2 = XName.Get(StringTable.jbq(35386), ExtensionNamespace);
			ExtensionName3 = XName.Get(StringTable.jbq(35408), ExtensionNamespace);
			ExtensionName4 = XName.Get(StringTable.jbq(35430), ExtensionNamespace);
			ExtensionName5 = XName.Get(StringTable.jbq(35458), ExtensionNamespace);
			ForeignName = XName.Get(StringTable.jbq(35484), StringTable.jbq(35530));
		}

		/// <summary>
		/// Converts a characters to their unicode representation when required. eg. A space " " becomes "%20"
		/// </summary>
		public static string EscapeUri(string value, StringBuilder buffer)
		{
			// The library escaper is tried first. Only if it throws does the table-based escaping
			// below run, so both paths never apply to the same call.
			try
			{
				return Uri.EscapeUriString(value);
			}
			catch
			{
				// The caller's buffer is cleared and reused; any text it held is lost.
				buffer.Length = 0;
				bool changed = false;
				string source = value;
				for (int index = 0; index < source.Length; index++)
				{
					char ch = source[index];
					string escaped;
					if (UriEscapes.TryGetValue(ch, out escaped))
					{
						buffer.Append(escaped);
						changed = true;
					}
					else
					{
						buffer.Append(ch);
					}
				}
				// When no character was mapped, the original string instance is returned instead
				// of a copy from the buffer.
				return changed ? buffer.ToString() : value;
			}
		}

		/// <summary>
		/// Returns the element in the ancestor chain inserted with the specified name.
		/// </summary>
		public static XElement FindAncestor(XElement element, XName name)
		{
			// The search starts with the element itself, so a match on the starting element
			// returns it. A null element, or reaching the root without a match, returns null.
			while (element != null)
			{
				if (element.Name == name)
				{
					return element;
				}
				element = element.Parent;
			}
			return null;
		}

		/// <summary>
		/// Returns all elements inclusively between StartElement and EndElement.
		/// Assumes EndElement is a following sibling of StartElement.
		/// </summary>
		public static List<XElement> CollectSiblings(XElement start, XElement end)
		{
			// The start element is always included. Collection stops after end is added, or
			// earlier when the next node is not an element, for example a text node or the last
			// child. In that case the list holds start through the last adjacent element and does
			// not contain end.
			List<XElement> collection = new List<XElement>();
			XElement last = null;
			XElement item = start;
			do
			{
				last = item;
				collection.Add(item);
				item = item.NextNode as XElement;
			}
			while ((last != end) && (item != null));
			return collection;
		}

		/// <summary>
		/// The text is a table prefix followed by the absolute hash code of the instance, so the
		/// same element gives the same string on every call.
		/// </summary>
		public static string UniqueId(this XElement element)
		{
			return StringTable.jbq(28022) + Math.Abs(element.GetHashCode()).ToString();
		}

		/// <summary>
		/// A null name returns null rather than an array. The single built string is prefix, name,
		/// separator and then the index, for example ending in 3 for index 3. With withPrefix a
		/// fixed table string comes first, giving two entries.
		/// </summary>
		public static string[] ToIndexedNames(this string name, int index, bool withPrefix)
		{
			if (name == null)
			{
				return null;
			}
			string value = string.Concat(new object[] { StringTable.jbq(14374), name, StringTable.jbq(11828), index });
			if (withPrefix)
			{
				string[] result = new string[2];
				result[0] = StringTable.jbq(18814);
				result[1] = value;
				return result;
			}
			return new string[] { value };
		}

		/// <summary>
		/// Expects only ASCII digits and builds the value left to right with no range or overflow
		/// checks: "407" gives ((0*10+4)*10+0)*10+7 = 407.
		/// </summary>
		public static int ParseDigits(string value)
		{
			int result = 0;
			for (int index = 0; index < value.Length; index++)
			{
				result = result * 10 + value[index] - '0';
			}
			return result;
		}

		/// <summary>
		/// Same as ParseDigits but starts at start and reads to the end of the string, so start 3
		/// on "row12" reads the digits from index 3 and gives 2.
		/// </summary>
		public static int ParseDigitsFrom(int start, string value)
		{
			int result = 0;
			for (int index = start; index < value.Length; index++)
			{
				result = result * 10 + value[index] - '0';
			}
			return result;
		}

		/// <summary>
		/// Attempts to identify if a string contains a whole number.
		/// </summary>
		public static bool TryParseDigits(int start, string value, int end, out int number)
		{
			// number is built as digits are read; the first non-digit returns false at once,
			// leaving a partial value in number. For "ab12" with start 2 and end 4, number becomes
			// 12.
			number = 0;
			for (int index = start; index < end; index++)
			{
				char ch = value[index];
				if (ch < '0' || ch > '9')
				{
					return false;
				}
				number = number * 10 + ch - '0';
			}
			// An empty range (start equal to or after end) returns false even though no character
			// failed.
			return start < end;
		}

		/// <summary>
		/// Replaces the first occurrence of a string with another.
		/// </summary>
		public static string ReplaceFirst(string value, string search, string replacement, StringBuilder buffer)
		{
			// IndexOf(string) without a comparison argument uses the current culture, while
			// ReplaceInRuns searches ordinally.
			int position = value.IndexOf(search);
			// When the search covers the whole value, the replacement itself is returned and the
			// buffer is not touched. For example, "a{x}b" with search "{x}" and replacement "42"
			// gives position 1 and builds "a" + "42" + "b".
			if (position == 0 && search.Length == value.Length)
			{
				return replacement;
			}
			if (position == -1)
			{
				return value;
			}
			buffer.Length = 0;
			buffer.Append(value, 0, position);
			buffer.Append(replacement);
			buffer.Append(value, position + search.Length, value.Length - position - search.Length);
			return buffer.ToString();
		}

		/// <summary>
		/// Works out display width and height for an XML document from three root attributes,
		/// stores the document in a new unique part, and returns the size through width and height
		/// scaled by 914400/96.
		/// </summary>
		public static PackagePart AddScaledDocument(Package package, string folder, XDocument document, CancellationToken cancellation, out long width, out long height)
		{
			XAttribute widthAttribute = document.Root.Attribute(StringTable.jbq(36694));
			XAttribute heightAttribute = document.Root.Attribute(StringTable.jbq(36708));
			XAttribute viewBox = document.Root.Attribute(StringTable.jbq(36724));
			float widthValue = -1f;
			float heightValue = -1f;
			bool limitWidth = false;
			// Width and height attributes are used only when both are present. limitWidth is set
			// when the width text ends with one particular suffix, and TrimUnit then removes
			// either of two two-character suffixes before parsing with the invariant culture.
			if (widthAttribute != null && heightAttribute != null)
			{
				limitWidth = widthAttribute.Value.EndsWith(StringTable.jbq(36742), StringComparison.Ordinal);
				string widthText = TrimUnit(widthAttribute.Value);
				string heightText = TrimUnit(heightAttribute.Value);
				float.TryParse(widthText, NumberStyles.Float, CultureInfo.InvariantCulture, out widthValue);
				float.TryParse(heightText, NumberStyles.Float, CultureInfo.InvariantCulture, out heightValue);
			}
			// The view box is used for any dimension still negative. It must split on single
			// spaces into exactly four parts, where parts 2 and 3 give width and height, and it
			// always turns on the width limit.
			if (viewBox != null && (widthValue < 0f || heightValue < 0f))
			{
				string[] parts = viewBox.Value.Split(new char[] { ' ' });
				if (parts.Length == 4)
				{
					limitWidth = true;
					if (widthValue < 0f)
					{
						float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out widthValue);
					}
					if (heightValue < 0f)
					{
						float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out heightValue);
					}
				}
			}
			// Widths over 630 are scaled down proportionally: 1260 x 400 gives a ratio of 2 and
			// becomes 630 x 200.
			if (limitWidth && widthValue > 630f && heightValue > 0f)
			{
				float ratio = widthValue / 630f;
				widthValue = 630f;
				heightValue /= ratio;
			}
			// If either dimension is still negative after both sources, both are replaced together
			// by 200 x 150.
			if (widthValue < 0f || heightValue < 0f)
			{
				widthValue = 200f;
				heightValue = 150f;
			}
			// Each value is multiplied by 9525 and truncated: 630 becomes 6,000,750, and the
			// default 200 x 150 becomes 1,905,000 x 1,428,750.
			width = (long)(widthValue * 914400f / 96f);
			height = (long)(heightValue * 914400f / 96f);
			PackagePart part = CreateUniquePart(package, folder, StringTable.jbq(36758), StringTable.jbq(36772), StringTable.jbq(36802), CompressionOption.Normal);
			SaveDocument(part, document, cancellation);
			return part;
		}

		/// <summary>
		/// Removes exactly two characters when the value ends with either table suffix, and
		/// otherwise returns the value unchanged.
		/// </summary>
		static string TrimUnit(string value)
		{
			if (value.EndsWith(StringTable.jbq(36742), StringComparison.Ordinal)
				|| value.EndsWith(StringTable.jbq(36750), StringComparison.Ordinal))
			{
				return value.Substring(0, value.Length - 2);
			}
			return value;
		}

		/// <summary>
		/// Replaces the first ordinal match of search in the joined text of elements, even when the
		/// match spans several elements. The replacement goes into the element where the match
		/// starts, and the rest of the match is removed from the following elements. Example:
		/// "Hel","lo W","orld" with search "lo Wo" and replacement "X" becomes "Hel","X","rld". It
		/// returns false, changing nothing, when the joined text has no match.
		/// </summary>
		public static bool ReplaceInRuns(XElement[] elements, string search, string replacement, bool preserveSpace, StringBuilder buffer)
		{
			// The buffer first holds the joined text and is then cleared to build each element's
			// new value.
			buffer.Length = 0;
			for (int index = 0; index < elements.Length; index++)
			{
				buffer.Append(elements[index].Value);
			}
			string text = buffer.ToString();
			buffer.Length = 0;
			int position = text.IndexOf(search, StringComparison.Ordinal);
			if (position < 0)
			{
				return false;
			}
			// Every code point of the replacement is checked before any element is changed, so an
			// invalid character throws ArgumentException and leaves all elements as they were.
			// Surrogate pairs are advanced over as one code point.
			int offset = 0;
			while (offset < replacement.Length)
			{
				int codePoint = char.ConvertToUtf32(replacement, offset);
				if (!IsValidXmlChar(codePoint))
				{
					throw new ArgumentException(string.Concat(new object[] { StringTable.jbq(36814), codePoint, StringTable.jbq(36888), replacement, StringTable.jbq(36926) }));
				}
				offset += char.IsSurrogatePair(replacement, offset) ? 2 : 1;
			}
			int current = -1;
			int total = 0;
			// Walks the running total of lengths until it passes position. In the example, totals
			// 3 and then 7 stop at element 1, because 7 is greater than 3.
			while (current < elements.Length && total <= position)
			{
				current++;
				total += elements[current].Value.Length;
			}
			int remaining = search.Length;
			// Offset of the match inside that element: 3 - 7 + 4 = 0 in the example. Later
			// elements start at offset 0.
			int start = position - total + elements[current].Value.Length;
			while (true)
			{
				XElement element = elements[current++];
				string value = element.Value;
				int removed = Math.Min(value.Length - start, remaining);
				buffer.Append(value, 0, start);
				// The replacement is appended only while nothing has been removed yet, which means
				// once, in the first element touched.
				if (remaining == search.Length)
				{
					buffer.Append(replacement);
				}
				int rest = start + removed;
				buffer.Append(value, rest, value.Length - rest);
				element.Value = buffer.ToString();
				buffer.Length = 0;
				remaining -= removed;
				start = 0;
				if (remaining <= 0)
				{
					break;
				}
			}
			// After the edit, each element whose text now begins or ends with whitespace gets the
			// XmlSpace attribute, so that whitespace is not lost when the XML is read again.
			if (preserveSpace)
			{
				for (int index = elements.Length - 1; index >= 0; index--)
				{
					XElement element = elements[index];
					string value = element.Value;
					if (value.Length != 0 && (char.IsWhiteSpace(value[0]) || char.IsWhiteSpace(value[value.Length - 1])))
					{
						element.SetAttributeValue(XmlSpace, StringTable.jbq(21368));
					}
				}
			}
			// Only a single-element replacement triggers the value handler of a SourceElement;
			// replacements over several elements do not.
			if (elements.Length == 1)
			{
				SourceElement source = (object)elements[0] as SourceElement;
				if (source != null)
				{
					source.InvokeValueHandler();
				}
			}
			return true;
		}

		/// <summary>
		/// Accepts exactly the ranges of the XML 1.0 Char production: tab, line feed, carriage
		/// return, 0x20-0xD7FF, 0xE000-0xFFFD and 0x10000-0x10FFFF.
		/// </summary>
		static bool IsValidXmlChar(int codePoint)
		{
			if (codePoint == 9 || codePoint == 10 || codePoint == 13)
			{
				return true;
			}
			if (codePoint >= 32 && codePoint <= 0xD7FF)
			{
				return true;
			}
			if (codePoint >= 0xE000 && codePoint <= 0xFFFD)
			{
				return true;
			}
			return codePoint >= 0x10000 && codePoint <= 0x10FFFF;
		}

		/// <summary>
		/// Numbering starts after the count of parts that already have this content type and rises
		/// until a free URI is found. With two such parts it tries name3, then name4, and so on.
		/// The URI is folder, a separator, name, the number and the extension.
		/// </summary>
		public static PackagePart CreateUniquePart(Package package, string folder, string name, string contentType, string extension = ".xml", CompressionOption compression = CompressionOption.Normal)
		{
			int count = package.GetParts().Count(item => item.ContentType == contentType);
			while (true)
			{
				count++;
				Uri uri = new Uri(string.Concat(new object[] { folder, StringTable.jbq(14782), name, count, extension }), UriKind.Relative);
				if (!package.PartExists(uri))
				{
					return package.CreatePart(uri, contentType, compression);
				}
			}
		}

		/// <summary>
		/// Resolves target against the folder of baseUri: the last segment of the base is dropped,
		/// and one more segment is dropped for each leading three-character parent prefix of the
		/// target.
		/// </summary>
		public static Uri ResolveRelative(Uri baseUri, Uri target)
		{
			// A target that starts with the separator is already rooted and is returned as given.
			if (target.OriginalString.StartsWith(StringTable.jbq(14782), StringComparison.Ordinal))
			{
				return target;
			}
			string[] segments = baseUri.OriginalString.Split(new char[] { '/' });
			string path = target.OriginalString;
			int count = segments.Length - 1;
			// Example: base "a/b/c.xml" splits into 3 segments, so count is 2. One parent prefix
			// lowers it to 1, and the result is "a" joined to the rest of the target.
			while (path.StartsWith(StringTable.jbq(37176), StringComparison.Ordinal))
			{
				count--;
				path = path.Substring(3);
			}
			return new Uri(string.Join(StringTable.jbq(14782), segments.Take(count).ToArray()) + StringTable.jbq(14782) + path, UriKind.Relative);
		}

		/// <summary>
		/// Null selector results are skipped, and equal results collapse into one set entry.
		/// </summary>
		public static HashSet<TResult> ToDistinctSet<TSource, TResult>(this List<TSource> items, Func<TSource, TResult> selector)
		{
			HashSet<TResult> set = new HashSet<TResult>();
			foreach (TSource item in items)
			{
				TResult value = selector(item);
				if (value != null)
				{
					set.Add(value);
				}
			}
			return set;
		}

		/// <summary>
		/// A null value writes nothing; otherwise the attribute is written with the local name and
		/// namespace of name.
		/// </summary>
		internal static void WriteOptionalAttribute(XmlWriter writer, string value, XName name)
		{
			if (value != null)
			{
				writer.WriteAttributeString(name.LocalName, name.NamespaceName, value);
			}
		}

		internal static void WriteOptionalElement(XmlWriter writer, XElement element)
		{
			if (element != null)
			{
				element.WriteTo(writer);
			}
		}

		public static XDocument LoadDocument(PackagePart part)
		{
			using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
			{
				// DTDs are parsed, entity expansion is capped at 10,000,000 characters, the
				// resolver is null so external resources are not fetched, and whitespace-only text
				// nodes are dropped while loading.
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.DtdProcessing = DtdProcessing.Parse;
				settings.MaxCharactersFromEntities = 10000000;
				settings.IgnoreWhitespace = true;
				settings.XmlResolver = null;
				using (XmlReader reader = XmlReader.Create(stream, settings))
				{
					return XDocument.Load(reader);
				}
			}
		}

		/// <summary>
		/// Cancellation is checked before the stream is opened, so a cancelled call leaves the part
		/// untouched. FileMode.Create replaces the whole part content, and it is written without
		/// formatting.
		/// </summary>
		public static void SaveDocument(PackagePart part, XDocument document, CancellationToken cancellation)
		{
			cancellation.ThrowIfCancellationRequested();
			using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
			{
				document.Save(stream, SaveOptions.DisableFormatting);
			}
		}

		/// <summary>
		/// Walks up from the first anchor to the element that will receive content, then applies
		/// the first option hasOption accepts, checked in the order below. An empty content array
		/// returns before anything else is checked.
		/// </summary>
		public static void InsertContent(XElement[] anchors, XElement[] content, HashSet<string> containers, XName stopName, Func<string, bool> hasOption)
		{
			if (content.Length == 0)
			{
				return;
			}
			XElement target = anchors[0];
			XName contentName = content[0].Name;
			// Climbing stops at the first ancestor named like the first content element, at the
			// root, or at the element whose parent is named stopName. Only anchors[0] is used.
			while (target.Parent != null && target.Name != contentName && target.Parent.Name != stopName)
			{
				target = target.Parent;
			}
			// When no same-named ancestor was found, the stop element is kept only if it has a
			// parent and the content's local name is in containers; otherwise ArgumentException is
			// thrown.
			if (target.Name != contentName)
			{
				if (target.Parent == null || !containers.Contains(contentName.LocalName))
				{
					throw new ArgumentException(StringTable.jbq(37186) + contentName + StringTable.jbq(37268));
				}
			}
			// First option: the content goes after the target and the target is removed, so the
			// content takes its place.
			if (hasOption(StringTable.jbq(37354)))
			{
				target.AddAfterSelf(content);
				target.Remove();
				return;
			}
			// Second option: requires exactly one content element and replaces the target's
			// children with that element's child elements; its own attributes are not copied.
			if (hasOption(StringTable.jbq(37386)))
			{
				if (content.Length != 1)
				{
					throw new ArgumentException(StringTable.jbq(37412) + content.Length);
				}
				target.ReplaceAll(content[0].Elements());
				return;
			}
			// Third option applies only to a single content element and merges it into the target
			// through MergeInto.
			if (content.Length == 1 && hasOption(StringTable.jbq(37548)))
			{
				MergeInto(target, content[0]);
				return;
			}
			// With none of the options, the content is inserted after the target and the target
			// stays.
			target.AddAfterSelf(content);
		}

		/// <summary>
		/// Source attributes overwrite the target's. Each source child merges into the first target
		/// child with the same name, recursively, and is added when none exists. Text nodes of the
		/// source are not copied.
		/// </summary>
		static void MergeInto(XElement target, XElement source)
		{
			foreach (XAttribute attr in source.Attributes())
			{
				target.SetAttributeValue(attr.Name, attr.Value);
			}
			foreach (XElement child in source.Elements())
			{
				XElement existing = target.Element(child.Name);
				if (existing != null)
				{
					MergeInto(existing, child);
				}
				else
				{
					target.Add(child);
				}
			}
		}

		/// <summary>
		/// Returns the character before offset in the last element, looking back through earlier
		/// elements while offset is 0. With "ab", "", "c" and offset 0 it skips the empty element
		/// and returns 'b'. It returns '\0' when no earlier character exists.
		/// </summary>
		internal static char PreviousChar(List<XElement> elements, int offset)
		{
			int index = elements.Count - 1;
			while (index >= 0)
			{
				if (offset == 0)
				{
					index--;
					if (index >= 0)
					{
						offset = elements[index].Value.Length;
					}
				}
				else
				{
					return elements[index].Value[offset - 1];
				}
			}
			return '\0';
		}

		/// <summary>
		/// When first is empty, second itself is returned rather than a copy; otherwise a new array
		/// holds first followed by second.
		/// </summary>
		internal static string[] Combine(string[] first, string[] second)
		{
			if (first.Length == 0)
			{
				return second;
			}
			string[] result = new string[first.Length + second.Length];
			for (int index = 0; index < first.Length; index++)
			{
				result[index] = first[index];
			}
			for (int index = 0; index < second.Length; index++)
			{
				result[index + first.Length] = second[index];
			}
			return result;
		}

		/// <summary>
		/// Reads a two-dimensional array row by row into separate object arrays; rowCount and
		/// columnCount must fit the array's bounds.
		/// </summary>
		internal static Array[] SplitRows(Array table, int rowCount, int columnCount)
		{
			Array[] result = new Array[rowCount];
			for (int row = 0; row < rowCount; row++)
			{
				object[] values = new object[columnCount];
				for (int column = 0; column < columnCount; column++)
				{
					values[column] = table.GetValue(new int[] { row, column });
				}
				result[row] = values;
			}
			return result;
		}

		/// <summary>
		/// Each row must be an IList of the same length as the first row. Any row that is not, or a
		/// first row that is not an IList, makes the whole result null.
		/// </summary>
		internal static Array[] ToRows(IList rows)
		{
			Array[] result = new Array[rows.Count];
			IList first = rows[0] as IList;
			if (first == null)
			{
				return null;
			}
			int width = first.Count;
			for (int index = 0; index < rows.Count; index++)
			{
				IList row = rows[index] as IList;
				if (row == null || row.Count != width)
				{
					return null;
				}
				object[] values = new object[width];
				for (int column = 0; column < width; column++)
				{
					values[column] = row[column];
				}
				result.SetValue(values, index);
			}
			return result;
		}

		/// <summary>
		/// Maps DBNull.Value to null and passes every other value through unchanged.
		/// </summary>
		public static object FromDbValue(object value)
		{
			if (value == DBNull.Value)
			{
				return null;
			}
			return value;
		}

		/// <summary>
		/// Uses the first matching descendant in document order and returns its reference
		/// attribute, which may itself be null.
		/// </summary>
		static XAttribute FindReference(XElement container, XName name)
		{
			XElement element = container.Descendants(name).FirstOrDefault();
			if (element != null)
			{
				return element.Attribute(ReferenceAttributeName);
			}
			return null;
		}

		/// <summary>
		/// The container must hold an image reference element and no document reference element.
		/// The image is then stored in a new part and linked from owner.
		/// </summary>
		public static void AttachImage(Package package, RelationshipCache relationships, string folder, PackagePart owner, XElement container, ImageInfo image)
		{
			XAttribute documentReference = FindReference(container, DocumentReferenceName);
			XAttribute imageReference = FindReference(container, ImageReferenceName);
			if (documentReference != null)
			{
				throw new ArgumentException(StringTable.jbq(37702));
			}
			if (imageReference == null)
			{
				throw new ArgumentException(StringTable.jbq(37858) + container);
			}
			WriteImage(package, relationships, folder, owner, image, imageReference);
		}

		/// <summary>
		/// Stores the document in a new unique part and points the document reference at the
		/// relationship that AddRelationship creates from owner. If the container also has an image
		/// reference and createPreview returns an image, that preview is linked the same way;
		/// otherwise the image reference is left unchanged.
		/// </summary>
		public static void AttachDocument(Package package, RelationshipCache relationships, string folder, PackagePart owner, XElement container, XDocument document, Func<XDocument, ImageInfo> createPreview)
		{
			XAttribute documentReference = FindReference(container, DocumentReferenceName);
			XAttribute imageReference = FindReference(container, ImageReferenceName);
			if (documentReference == null)
			{
				throw new ArgumentException(StringTable.jbq(37930));
			}
			PackagePart part = CreateUniquePart(package, folder, StringTable.jbq(36758), StringTable.jbq(36772), StringTable.jbq(36802), CompressionOption.Normal);
			SaveDocument(part, document, relationships.CancelSignal);
			documentReference.Value = relationships.AddRelationship(owner, part.Uri.ToString(), StringTable.jbq(5894), TargetMode.Internal, null);
			if (imageReference == null)
			{
				return;
			}
			ImageInfo preview = createPreview != null ? createPreview(document) : null;
			if (preview != null)
			{
				WriteImage(package, relationships, folder, owner, preview, imageReference);
			}
		}

		/// <summary>
		/// The image part is stored uncompressed, and its content type and extension are built by
		/// adding image.Extension to table strings. The copy starts at the current position of
		/// image.Content.
		/// </summary>
		static void WriteImage(Package package, RelationshipCache relationships, string folder, PackagePart owner, ImageInfo image, XAttribute reference)
		{
			PackagePart part = CreateUniquePart(package, folder, StringTable.jbq(36758), StringTable.jbq(38086) + image.Extension, StringTable.jbq(3750) + image.Extension, CompressionOption.NotCompressed);
			using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
			{
				image.Content.CopyTo(stream);
			}
			reference.Value = relationships.AddRelationship(owner, part.Uri.ToString(), StringTable.jbq(5894), TargetMode.Internal, null);
		}

		/// <summary>
		/// Reads key/value pairs from item elements under one root child; items with an empty value
		/// or an empty or missing key attribute are skipped. An absent container or no usable items
		/// returns the shared TagHelper.EmptyReplacements.
		/// </summary>
		public static KeyValuePair<string, string>[] ReadAliases(XDocument document)
		{
			XElement container = document.Root.Element(StringTable.jbq(38102));
			if (container == null)
			{
				return TagHelper.EmptyReplacements;
			}
			List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
			foreach (XElement element in container.Elements(StringTable.jbq(38120)))
			{
				string value = element.Value;
				XAttribute key = element.Attribute(StringTable.jbq(1652));
				if (!string.IsNullOrEmpty(value) && key != null && !string.IsNullOrEmpty(key.Value))
				{
					result.Add(new KeyValuePair<string, string>(key.Value, value));
				}
			}
			if (result.Count == 0)
			{
				return TagHelper.EmptyReplacements;
			}
			return result.ToArray();
		}

		internal static Package OpenPackage(SeekableBuffer stream, bool rejectSigned)
		{
			// OpenOrCreate lets an empty buffer become a new package; the package keeps using the
			// given stream.
			Package package = Package.Open(stream, FileMode.OpenOrCreate);
			if (rejectSigned)
			{
				// With rejectSigned, a package that has any relationship of this type is refused
				// once opened. The package is closed before the exception.
				PackageRelationshipCollection relationships = package.GetRelationshipsByType(StringTable.jbq(38136));
				if (relationships.Any())
				{
					package.Close();
					throw new NotSupportedException(StringTable.jbq(38310));
				}
			}
			return package;
		}

		/// <summary>
		/// The returned delegate captures all arguments, including dataUri, which it sets when it
		/// creates a data part, so a second call sees that URI. The encoded element passed in
		/// becomes the new encoded child of the data part, or clears it when null.
		/// </summary>
		internal static Action<XElement> CreateFinisher(Package package, SeekableBuffer source, Func<string> getErrors, ChangeLog document, EditorConfigurationBuilder configuration, CancellationToken cancellation, SeekableBuffer working, Uri rootUri, Uri dataUri, X509Certificate2 certificate, Func<Stream> openTarget, Action<string> reportErrors)
		{
			return encoded =>
			{
				string errors = getErrors();
				// The output path runs only with no errors, a configuration, and either Configured
				// or DebugLogEnabled set. It reopens the working buffer as a separate package and
				// copies working, not source, to the target.
				if (string.IsNullOrEmpty(errors) && configuration != null && (configuration.Configured || configuration.DebugLogEnabled))
				{
					Package output = Package.Open(working, FileMode.Open);
					// With no data part yet, two parts are created and related. The properties
					// root is parsed from a format string filled with a new uppercase GUID, the
					// data part gets an empty root element, and the root part links to it.
					if (dataUri == null)
					{
						PackagePart newDataPart = CreateUniquePart(output, StringTable.jbq(49404), StringTable.jbq(49428), StringTable.jbq(29712), StringTable.jbq(12000), CompressionOption.Normal);
						PackagePart propertiesPart = CreateUniquePart(output, StringTable.jbq(49404), StringTable.jbq(49440), StringTable.jbq(49462), StringTable.jbq(12000), CompressionOption.Normal);
						newDataPart.CreateRelationship(propertiesPart.Uri, TargetMode.Internal, StringTable.jbq(29746), StringTable.jbq(49604));
						XElement properties = XElement.Parse(string.Format(CultureInfo.InvariantCulture, StringTable.jbq(49616), Guid.NewGuid().ToString().ToUpperInvariant()));
						SaveDocument(propertiesPart, new XDocument(properties), cancellation);
						dataUri = newDataPart.Uri;
						SaveDocument(newDataPart, new XDocument(new XElement(StringTable.jbq(35224))), cancellation);
						PackagePart rootPart = output.GetPart(rootUri);
						rootPart.CreateRelationship(newDataPart.Uri, TargetMode.Internal, StringTable.jbq(49930));
					}
					PackagePart dataPart = output.GetPart(dataUri);
					XDocument data = LoadDocument(dataPart);
					XElement encodedElement = data.Root.Element(StringTable.jbq(45818));
					XElement packedElement = data.Root.Element(StringTable.jbq(15284));
					// With an encoded element, tag listing and detection change only if the
					// configuration sets them. Without one, the fallback false removes their
					// markers when the configuration leaves them unset.
					if (encoded != null)
					{
						if (encodedElement == null)
						{
							data.Root.Add(encoded);
						}
						else
						{
							encodedElement.ReplaceWith(encoded);
						}
						ApplyTagListing(configuration, data);
						ApplyTagDetection(configuration, data);
					}
					else
					{
						if (encodedElement != null)
						{
							encodedElement.Remove();
						}
						ApplyTagListing(configuration, data, false);
						ApplyTagDetection(configuration, data, false);
					}
					// The packed change log is written only with debug logging and a change log; a
					// null packed result, or debug logging off, removes any packed element already
					// there.
					if (configuration.DebugLogEnabled && document != null)
					{
						XElement packed = document.ToPackedXml();
						if (packed != null)
						{
							if (packedElement != null)
							{
								packedElement.ReplaceWith(packed);
							}
							else
							{
								data.Root.Add(packed);
							}
						}
						else if (packedElement != null)
						{
							packedElement.Remove();
						}
					}
					else if (packedElement != null)
					{
						packedElement.Remove();
					}
					// Tag management and aliases run last on the data part, after which it is
					// saved, signed if a certificate is given, flushed, and closed before the
					// copy.
					ApplyTagManagement(configuration, data);
					ApplyAliases(configuration, data);
					SaveDocument(dataPart, data, cancellation);
					if (certificate != null)
					{
						Sign(output, certificate, cancellation);
					}
					output.Flush();
					output.Close();
					working.WriteTo(openTarget());
					return;
				}
				// reportErrors is called on every path that reaches here, even when errors is
				// empty because the configuration was absent or not enabled.
				reportErrors(errors);
				// On this path the existing data part of the original package is cleaned: the
				// encoded and packed elements are removed and tag listing and detection fall back
				// to false. ApplyAliases is not called here.
				if (dataUri != null)
				{
					PackagePart part = package.GetPart(dataUri);
					XDocument data = LoadDocument(part);
					XElement encodedElement = data.Root.Element(StringTable.jbq(45818));
					if (encodedElement != null)
					{
						encodedElement.Remove();
					}
					ApplyTagListing(configuration, data, false);
					ApplyTagDetection(configuration, data, false);
					ApplyTagManagement(configuration, data);
					XElement packedElement = data.Root.Element(StringTable.jbq(15284));
					if (packedElement != null)
					{
						packedElement.Remove();
					}
					SaveDocument(part, data, cancellation);
				}
				if (certificate != null)
				{
					Sign(package, certificate, cancellation);
				}
				package.Flush();
				package.Close();
				// The original package is closed before source is copied, so the target gets the
				// source buffer with its updates.
				source.WriteTo(openTarget());
			};
		}

		/// <summary>
		/// Signs every part reachable through relationships of one type from the package root, and
		/// every relationship met on the way, selecting each by its Id. The certificate is embedded
		/// in the signature part.
		/// </summary>
		static void Sign(Package package, X509Certificate2 certificate, CancellationToken cancellation)
		{
			HashSet<Uri> parts = new HashSet<Uri>();
			List<PackageRelationship> relationships = new List<PackageRelationship>();
			// Starting relationships come from the package level only; CollectRelationships
			// follows internal targets from there.
			foreach (PackageRelationship relationship in package.GetRelationshipsByType(StringTable.jbq(38488)))
			{
				CollectRelationships(relationship, parts, relationships);
			}
			// The signature's data object is read from the string table here, where it is used, and
			// not in the type initializer, so that the other members work without it.
			XmlDocument document = new XmlDocument();
			document.LoadXml(StringTable.jbq(35906));
			System.Security.Cryptography.Xml.DataObject dataObject = new System.Security.Cryptography.Xml.DataObject();
			dataObject.LoadXml(document.DocumentElement);
			dataObject.Id = StringTable.jbq(36662);
			System.Security.Cryptography.Xml.DataObject[] objects = new System.Security.Cryptography.Xml.DataObject[1];
			objects[0] = dataObject;
			SignatureObjects = objects;
			System.Security.Cryptography.Xml.Reference[] references = new System.Security.Cryptography.Xml.Reference[1];
			references[0] = new System.Security.Cryptography.Xml.Reference(StringTable.jbq(35264));
			SignatureReferences = references;
			PackageDigitalSignatureManager manager = new PackageDigitalSignatureManager(package);
			manager.CertificateOption = CertificateEmbeddingOption.InSignaturePart;
			// Selectors are built from the collected relationships, one per relationship.
			IEnumerable<PackageRelationshipSelector> selectors = relationships.Select(CreateSelector);
			manager.Sign(parts, certificate, selectors, StringTable.jbq(38656), SignatureObjects, SignatureReferences);
		}

		/// <summary>
		/// Each relationship is recorded even when its target was already visited or is external.
		/// Only internal targets are resolved against the source URI and followed.
		/// </summary>
		static void CollectRelationships(PackageRelationship relationship, HashSet<Uri> parts, List<PackageRelationship> relationships)
		{
			relationships.Add(relationship);
			if (relationship.TargetMode != TargetMode.Internal)
			{
				return;
			}
			PackagePart part = relationship.Package.GetPart(PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri));
			// HashSet.Add returns false for a part already visited, which stops cycles and
			// repeated descent into shared parts.
			if (!parts.Add(part.Uri))
			{
				return;
			}
			foreach (PackageRelationship child in part.GetRelationships())
			{
				CollectRelationships(child, parts, relationships);
			}
		}

		/// <summary>
		/// The configured value wins, then fallback; if both are null the document is left
		/// unchanged. True adds the listing element if missing, false removes it if present.
		/// </summary>
		static void ApplyTagListing(EditorConfigurationBuilder configuration, XDocument document, bool? fallback = null)
		{
			if (configuration == null)
			{
				return;
			}
			bool? enabled = configuration.TagListingEnabled ?? fallback;
			if (!enabled.HasValue)
			{
				return;
			}
			XElement element = document.Root.Element(StringTable.jbq(38696));
			if (enabled == true && element == null)
			{
				document.Root.Add(new XElement(StringTable.jbq(38696)));
				return;
			}
			if (enabled == false && element != null)
			{
				element.Remove();
			}
		}

		/// <summary>
		/// True sets a fixed root attribute and then adds or removes the issues element according
		/// to IssuesListingEnabled, where null leaves it unchanged. False removes both the
		/// attribute and the element.
		/// </summary>
		static void ApplyTagDetection(EditorConfigurationBuilder configuration, XDocument document, bool? fallback = null)
		{
			if (configuration == null)
			{
				return;
			}
			bool? enabled = configuration.TagDetectionEnabled ?? fallback;
			if (!enabled.HasValue)
			{
				return;
			}
			XElement element = document.Root.Element(StringTable.jbq(38708));
			if (enabled == true)
			{
				document.Root.SetAttributeValue(StringTable.jbq(38724), StringTable.jbq(13682));
				if (configuration.IssuesListingEnabled == true && element == null)
				{
					document.Root.Add(new XElement(StringTable.jbq(38708)));
					return;
				}
				if (configuration.IssuesListingEnabled == false && element != null)
				{
					element.Remove();
				}
			}
			else
			{
				XAttribute attribute = document.Root.Attribute(StringTable.jbq(38724));
				if (attribute != null)
				{
					attribute.Remove();
				}
				if (element != null)
				{
					element.Remove();
				}
			}
		}

		/// <summary>
		/// Null leaves the root unchanged. False sets a fixed attribute on the root, and true
		/// removes that attribute.
		/// </summary>
		static void ApplyTagManagement(EditorConfigurationBuilder configuration, XDocument document)
		{
			if (configuration == null)
			{
				return;
			}
			bool? enabled = configuration.TagManagementEnabled;
			if (!enabled.HasValue)
			{
				return;
			}
			if (configuration.TagManagementEnabled == false)
			{
				document.Root.SetAttributeValue(StringTable.jbq(38744), StringTable.jbq(11674));
				return;
			}
			XAttribute attribute = document.Root.Attribute(StringTable.jbq(38744));
			if (attribute != null)
			{
				attribute.Remove();
			}
		}

		/// <summary>
		/// Merges configured aliases into the alias container, creating it when missing. Matching
		/// is by element value, not by key: an existing value gets the configured key, and a new
		/// value adds an item element.
		/// </summary>
		static void ApplyAliases(EditorConfigurationBuilder configuration, XDocument document)
		{
			if (configuration == null || configuration.Aliases.Count == 0)
			{
				return;
			}
			XElement container = document.Root.Element(StringTable.jbq(38102));
			if (container == null)
			{
				container = new XElement(StringTable.jbq(38102));
				document.Root.Add(container);
			}
			// The list is a snapshot taken before the loop, so items added during this call are
			// not matched by later aliases.
			List<XElement> elements = container.Elements().ToList();
			foreach (KeyValuePair<string, string> alias in configuration.Aliases)
			{
				XElement existing = elements.Find(item => item.Value == alias.Value);
				if (existing == null)
				{
					container.Add(new XElement(StringTable.jbq(38120), new XAttribute(StringTable.jbq(1652), alias.Key), alias.Value));
				}
				else
				{
					existing.SetAttributeValue(StringTable.jbq(1652), alias.Key);
				}
			}
		}

		static string EscapeXml(string value, StringBuilder buffer)
		{
			if (value == null)
			{
				return string.Empty;
			}
			int length = value.Length;
			if (length == 0)
			{
				return string.Empty;
			}
			buffer.Clear();
			for (int index = 0; index < length; index++)
			{
				int code = value[index];
				if (code >= 0xD800 && code <= 0xDBFF && index + 1 < length)
				{
					code = ((code - 0xD7C0) << 10) | (value[++index] & 0x3FF);
				}
				if (code < 128)
				{
					if (code < 32 && code != 9 && code != 13 && code != 10)
					{
						buffer.Append(StringTable.jbq(38776));
					}
					else if (code == '&')
					{
						buffer.Append(StringTable.jbq(38796));
					}
					else if (code == '>')
					{
						buffer.Append(StringTable.jbq(38810));
					}
					else if (code == '<')
					{
						buffer.Append(StringTable.jbq(38822));
					}
					else if (code == '\'')
					{
						buffer.Append(StringTable.jbq(38834));
					}
					else if (code == '"')
					{
						buffer.Append(StringTable.jbq(38850));
					}
					else
					{
						buffer.Append((char)code);
					}
				}
				else if ((code >= 0xD800 && code <= 0xDFFF) || code == 0xFFFE || code == 0xFFFF)
				{
					buffer.Append(StringTable.jbq(38776));
				}
				else
				{
					buffer.Append(StringTable.jbq(38866));
					buffer.Append(code.ToString(StringTable.jbq(38876)));
					buffer.Append(';');
				}
			}
			return buffer.ToString();
		}

		/// <summary>
		/// Takes the text before the first dot and strips the digits that end it. "Item12.xml" has
		/// its dot at 6 and stops at 'm' on index 3, giving "Item". The result is null when there
		/// is no dot or when fewer than three characters remain; "ab.x" gives null and "abc.x"
		/// gives "abc".
		/// </summary>
		internal static string TrimNumericSuffix(string value)
		{
			int dot = value.IndexOf('.');
			if (dot == -1)
			{
				return null;
			}
			int index = dot - 1;
			while (index > 0 && char.IsDigit(value[index]))
			{
				index--;
			}
			if (index >= 2)
			{
				return value.Substring(0, index + 1);
			}
			return null;
		}

		/// <summary>
		/// The selector names the relationship by source URI and Id, so only that exact
		/// relationship is signed.
		/// </summary>
		static PackageRelationshipSelector CreateSelector(PackageRelationship relationship)
		{
			return new PackageRelationshipSelector(relationship.SourceUri, PackageRelationshipSelectorType.Id, relationship.Id);
		}
	}
}
