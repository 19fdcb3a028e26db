/*
 * Wraps a range-reference element from a package part, keeping its key, parsed target range and a
 * linked flag, and writes the range back into the element's text once it has changed. The Mark
 * methods set a changed flag and adjust the target, and SetText writes only while that flag is set
 * and then clears it. WithOffset and Relocate append a copy of the element under the same parent,
 * with a new key and range. Fragments built from one another share the string buffer, so its
 * contents last only until the next call on any of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Text;
using System.Xml.Linq;

namespace Templating {
	internal sealed class XmlFragment {
		public readonly string Key;
		public readonly RangeReference Target;
		private readonly XElement element;
		public readonly bool IsLinked;
		private bool changed;
		internal readonly HashSet<string> SeenKeys;
		private readonly StringBuilder buffer;
		/// <summary>
		/// Sorts fragments by the first row of their targets, for use with List.Sort.
		/// </summary>
		public static readonly Comparison<XmlFragment> ByOwnerOrder = CompareByFirstColumn;

		private XmlFragment (string key, RangeReference target, XElement element, bool isLinked, HashSet<string> seenKeys, StringBuilder buffer) {
			Key = key;
			Target = target;
			// A negative row count would give a range whose end row lies before its start, so it
			// is rejected with the key in the message.
			if (target.RowCount() < 0) {
				throw new InvalidDataException(StringTable.jbq(18740) + key);
			}
			this.element = element;
			IsLinked = isLinked;
			SeenKeys = seenKeys;
			this.buffer = buffer;
		}

		internal static XmlFragment FromElement (XElement element, PackagePart part, HashSet<string> seenKeys, StringBuilder buffer) {
			// The fragment counts as linked only when this attribute exists and equals one set
			// string.
			var linked = element.Attribute(XmlNames.XmlName25);
			return new XmlFragment(element.Attribute(StringTable.jbq(4286)).Value, RangeReference.ParseArea(part, element.Value), element, linked != null && linked.Value == StringTable.jbq(13682), seenKeys, buffer);
		}

		internal static XmlFragment Create (RangeReference target, string key, StringBuilder buffer) {
			// Without an element, SetText never writes anything, and each call gets a new, empty
			// seen-key set.
			return new XmlFragment(key, target, null, false, new HashSet<string>(), buffer);
		}

		public static string Unescape (string reference) {
			int index = reference.LastIndexOf('!');
			if (index == -1) {
				// Text with no '!' has no sheet part.
				return null;
			}
			string sheet = reference.Substring(0, index);
			// A quoted sheet name loses its outer quotes, so "'My Sheet'!A1" gives "My Sheet".
			if (reference.Length > 0 && reference[0] == '\'') {
				return sheet.Substring(1, sheet.Length - 2).Replace(StringTable.jbq(564), StringTable.jbq(558));
			}
			return sheet;
		}

		/// <summary>
		/// Each Mark method makes the next SetText rewrite the element. How the target changes is
		/// left to the RangeReference call.
		/// </summary>
		internal void MarkChanged (int rows) {
			changed = true;
			Target.ExtendToLastRow(rows);
		}

		internal void MarkModified (int rows) {
			changed = true;
			Target.ExtendDown(rows);
		}

		internal void MarkRemoved (int rows) {
			changed = true;
			Target.MoveBy(rows);
		}

		internal void MarkRange (int start, int count) {
			changed = true;
			Target.ResizeBy(start, count);
		}

		internal XmlFragment WithOffset (int offset, string sheetName, string key) {
			// Both row bounds shift by the offset, while the columns and absolute flags are kept.
			// Rows 3 to 7 with offset 10 become rows 13 to 17.
			var range = new RangeReference(Target.SheetPart, Target.IsWholeColumns, Target.IsWholeRows, Target.IsStartColumnAbsolute, Target.IsStartRowAbsolute, Target.GetStartCell(), Target.GetFirstRow() + offset, Target.IsEndColumnAbsolute, Target.IsEndRowAbsolute, Target.GetEndCell(), Target.GetLastRow() + offset);
			if (element == null) {
				return Create(range, key, buffer);
			}
			// Adding an element that already has a parent adds a clone of it, so the last node is
			// the new copy.
			element.Parent.Add(element);
			var copy = (XElement)element.Parent.LastNode;
			copy.Attribute(StringTable.jbq(4286)).Value = key;
			var sb = buffer;
			sb.Length = 0;
			sb.Append(RangeReference.QuoteSheetName(sheetName));
			range.AppendFullName(sb);
			copy.Value = sb.ToString();
			// The target is parsed from the text just written, so it matches what the element
			// holds.
			return new XmlFragment(key, RangeReference.ParseArea(Target.SheetPart, copy.Value), copy, IsLinked, SeenKeys, sb);
		}

		internal XmlFragment Relocate (PackagePart part, string sheetName, string key) {
			var sb = buffer;
			sb.Length = 0;
			Target.AppendTo(sb);
			// Parsing the target's text against the new part makes the range refer to that part.
			var range = RangeReference.Parse(part, sb.ToString());
			if (element == null) {
				return Create(range, key, sb);
			}
			element.Parent.Add(element);
			var copy = (XElement)element.Parent.LastNode;
			copy.Attribute(StringTable.jbq(4286)).Value = key;
			var attribute = copy.Attribute(StringTable.jbq(18786));
			if (attribute != null) {
				attribute.Remove();
			}
			sb.Length = 0;
			sb.Append(RangeReference.QuoteSheetName(sheetName));
			range.AppendFullName(sb);
			copy.Value = sb.ToString();
			return new XmlFragment(key, RangeReference.ParseArea(part, copy.Value), copy, IsLinked, SeenKeys, sb);
		}

		public void SetText (string prefix) {
			// For element-less fragments this only clears the flag.
			if (changed && element != null) {
				var sb = buffer;
				sb.Length = 0;
				sb.Append(prefix);
				Target.AppendFullName(sb);
				element.Value = sb.ToString();
			}
			changed = false;
		}

		/// <summary>
		/// A fragment at row 2 sorts before one at row 9, because 2 - 9 is negative.
		/// </summary>
		private static int CompareByFirstColumn (XmlFragment left, XmlFragment right) {
			// Subtraction is safe here only while row numbers stay far below int range.
			return left.Target.GetFirstRow() - right.Target.GetFirstRow();
		}
	}
}
