/*
 * Parses template tags out of text, in three forms opened by "[", ":" or "<", and groups the
 * parsed tags into a SlidingBuffer per tag name. Parsed tag arrays are cached per text, both in a
 * shared static cache and in an optional cache supplied by the caller. The Take methods then pull
 * items back out of those buffers by first item, by position, or by a batch of positions. With
 * cleanup, they advance or discard items and drop buffers once they are empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ELVIVEX.Templater;

namespace Templating {
	internal abstract class TagHelper {
		/// <summary>
		/// Both caches are shared across all callers and threads and are keyed by the raw input
		/// string. They are created with concurrency level 1 and an initial capacity of 1023, and
		/// entries are only ever added.
		/// </summary>
		private static readonly ConcurrentDictionary<string, TemplateTag[]> runCache = new ConcurrentDictionary<string, TemplateTag[]>(1, 1023);
		private static readonly ConcurrentDictionary<string, String[]> splitCache = new ConcurrentDictionary<string,String[]>(1, 1023);

		public static readonly KeyValuePair<string, string>[] EmptyReplacements = new KeyValuePair<string, string>[0];

		/// <summary>
		/// The regex runs only when the pattern contains one of the three opening characters; any
		/// other text returns false without matching.
		/// </summary>
		public static bool IsTagMatch(string patternOriginal, Regex regEx) {
			if (patternOriginal.Contains("["))
				return regEx.IsMatch(patternOriginal);
			if (patternOriginal.Contains(":"))
				return regEx.IsMatch(patternOriginal);
			return patternOriginal.Contains("<") && regEx.IsMatch(patternOriginal);
		}

		private static String[] Split(string str, string escaped, string replacement) {
			string[] array;
			if (splitCache.TryGetValue(str, out array)) {
				return array;
			}
			// The first result stored for a given str is returned on every later call, whatever
			// escaped and replacement values are passed.
			string[] parts = TemplateTag.CompiledPattern.Split(str);
			List<string> list = new List<string>(parts.Length);
			for (int i = 0; i < parts.Length; i++) {
				String text = parts[i];
				if (text.Length == 0) {
					continue;
				}
				if (text.Contains(escaped)) {
					text = text.Replace(escaped, replacement);
				}
				if (text.Contains("{")) {
					text = text.Replace("{", "}");
				}
				list.Add(text);
			}
			array = list.ToArray();
			splitCache.TryAdd(str, array);
			return array;
		}

		/// <summary>
		/// The first key that is a prefix of replacer wins, so order matters: mapping
		/// [("ab","X"),("a","Y")] turns "abc" into "Xc", while the reversed order gives "Ybc".
		/// </summary>
		private static string ReplaceMap(string replacer, KeyValuePair<string, string>[] mapping) {
			foreach (KeyValuePair<string, string> keyValuePair in mapping) {
				if (replacer.StartsWith(keyValuePair.Key)) {
					return keyValuePair.Value + replacer.Substring(keyValuePair.Key.Length);
				}
			}
			return replacer;
		}

		public static int ParseTags<E>(Regex regEx, Dictionary<string, SlidingBuffer<E>> tagItems, string text, KeyValuePair<string, string>[] mapping, Dictionary<string, TemplateTag[]> funcTagsCache, bool allowCachePattern, Func<TemplateTag, SlidingBuffer<E>, bool> valueSelector) where E : class, IPathItem {
			if (!text.Contains("[") && !text.Contains(":") && !text.Contains("<")) {
				return 0;
			}
			// The shared cache is used only without a mapping, because mapped tag names depend on
			// it; texts of 128 characters or more are cached there only when allowCachePattern is
			// set.
			bool useCache = mapping.Length == 0 && (allowCachePattern || text.Length < 128);
			TemplateTag[] array;
			// The caller's cache is checked before the shared one and is filled even when a
			// mapping is present.
			if (funcTagsCache != null && funcTagsCache.TryGetValue(text, out array)) {
				Analyze(tagItems, valueSelector, array);
				return array.Length;
			}
			if (useCache && runCache.TryGetValue(text, out array)) {
				Analyze(tagItems, valueSelector, array);
				return array.Length;
			}
			var matches = regEx.Matches(text);
			var count = matches.Count;
			if (count == 0) {
				return 0;
			}
			array = new TemplateTag[count];
			int index = 0;
			// Groups 1-2 hold the bracket form, 3-4 the colon form and 5-6 the angle form, and the
			// first non-empty name decides which one applies. The declaration is rebuilt from the
			// opener, the name and the closer, e.g. name "x" in colon form gives ":x}".
			foreach (Match match in matches) {
				string name = match.Groups[1].Value;
				if (name.Length > 0) {
					string[] parts = Split(match.Groups[2].Value, StringTable.jbq(38), StringTable.jbq(46));
					string tag = mapping.Length == 0 ? name : ReplaceMap(name, mapping);
					array[index++] = new TemplateTag("[" + name + ']', ']', match.Index, match.Value, tag, parts);
				} else {
					name = match.Groups[3].Value;
					if (name.Length > 0) {
						string[] parts = Split(match.Groups[4].Value, StringTable.jbq(52), StringTable.jbq(60));
						string tag = mapping.Length == 0 ? name : ReplaceMap(name, mapping);
						array[index++] = new TemplateTag(":" + name + '}', '}', match.Index, match.Value, tag, parts);
					} else {
						name = match.Groups[5].Value;
						string[] parts = Split(match.Groups[6].Value, StringTable.jbq(66), StringTable.jbq(74));
						string tag = mapping.Length == 0 ? name : ReplaceMap(name, mapping);
						array[index++] = new TemplateTag("<" + name + '>', '>', match.Index, match.Value, tag, parts);
					}
				}
			}
			// TryAdd keeps whichever array was stored first, so under concurrent parsing this
			// array may go uncached while still being used for this call.
			if (useCache) {
				runCache.TryAdd(text, array);
			}
			if (funcTagsCache != null) {
				funcTagsCache[text] = array;
			}
			Analyze(tagItems, valueSelector, array);
			// This is the match count; cache hits return the cached array's length, which is the
			// same value.
			return count;
		}

		/// <summary>
		/// For a tag that already has a buffer, the selector's result is ignored. A new buffer is
		/// stored only when the selector returns true, so a tag rejected on first sight leaves no
		/// entry.
		/// </summary>
		private static void Analyze<E>(Dictionary<string, SlidingBuffer<E>> tagItems, Func<TemplateTag, SlidingBuffer<E>, bool> valueSelector, TemplateTag[] tagDefs) where E : class, IPathItem {
			for (int i = 0; i < tagDefs.Length; i++) {
				TemplateTag tagDef = tagDefs[i];
				string text = tagDef.Extra;
				SlidingBuffer<E> buffer;
				if (tagItems.TryGetValue(text, out buffer)) {
					valueSelector(tagDef, buffer);
				} else {
					buffer = new SlidingBuffer<E>();
					if (valueSelector(tagDef, buffer)) {
						tagItems.Add(text, buffer);
					}
				}
			}
		}

		public static bool TakeTags<T>(IEnumerable<string> outItems, Dictionary<string, SlidingBuffer<T>> tagItems, bool cleanup, List<T> tagValues) where T : class, IPathItem {
			// A null list returns false and leaves tagValues as it was.
			if (outItems == null) {
				return false;
			}
			tagValues.Clear();
			foreach (string text in outItems) {
				// With cleanup, naming the same tag twice takes two successive items from its
				// buffer.
				T value = TakeFirst(tagItems, text, cleanup);
				if (value != null) {
					tagValues.Add(value);
				}
			}
			return tagValues.Count > 0;
		}

		public static T TakeFirst<T>(Dictionary<string, SlidingBuffer<T>> tagItems, string tag, bool cleanup) where T : class, IPathItem {
			SlidingBuffer<T> buffer;
			if (!tagItems.TryGetValue(tag, out buffer)) {
				return default(T);
			}
			// With cleanup, a drained buffer is removed, so the tag later yields default just like
			// an unknown tag.
			T value = buffer.Current();
			if (cleanup) {
				buffer.Advance();
				if (buffer.Available() == 0) {
					tagItems.Remove(tag);
				}
			}
			return value;
		}

		public static T TakeAt<T>(Dictionary<string, SlidingBuffer<T>> tagItems, string tag, int position, bool cleanup) where T : class, IPathItem {
			SlidingBuffer<T> buffer;
			if (position < 0 || !tagItems.TryGetValue(tag, out buffer)) {
				return default(T);
			}
			// Negative or out-of-range positions return default instead of throwing.
			if (position >= buffer.Available()) {
				return default(T);
			}
			T value = buffer.Peek(position);
			if (cleanup) {
				buffer.DiscardRange(position);
				if (buffer.Available() == 0) {
					tagItems.Remove(tag);
				}
			}
			return value;
		}

		public static Dictionary<string, List<int>> TakeByPositions<T>(IEnumerable<TagPosition> remove, Dictionary<string, SlidingBuffer<T>> tagItems, bool cleanup, List<T> removedItems) where T : class, IPathItem {
			removedItems.Clear();
			Dictionary<string, List<int>> dictionary = new Dictionary<string, List<int>>();
			// Every entry is validated before any buffer changes, so an exception leaves tagItems
			// intact, although removedItems may already hold items from earlier entries.
			foreach (TagPosition current in remove) {
				SlidingBuffer<T> buffer;
				if (!tagItems.TryGetValue(current.Tag, out buffer) || buffer.Available() == 0) {
					throw new ArgumentException("Invalid tag: " + current.Tag);
				}
				if (current.Position >= buffer.Available()) {
					throw new ArgumentException(StringTable.jbq(130) + current.Position + StringTable.jbq(190) + (buffer.Available() - 1));
				}
				removedItems.Add(buffer.Peek(current.Position));
				List<int> list;
				if (!dictionary.TryGetValue(current.Tag, out list)) {
					list = new List<int>(2);
					dictionary[current.Tag] = list;
				}
				// Asking for the same position of one tag twice throws.
				if (list.Contains(current.Position)) {
					throw new ArgumentException(StringTable.jbq(216) + current.Tag + StringTable.jbq(280) + current.Position);
				}
				list.Add(current.Position);
			}
			if (cleanup) {
				foreach (KeyValuePair<string, List<int>> entry in dictionary) {
					List<int> positions = entry.Value;
					// Positions are discarded from the highest down, so a discard at a lower index
					// cannot shift the items that higher positions refer to.
					positions.Sort();
					SlidingBuffer<T> buffer = tagItems[entry.Key];
					for (int i = positions.Count - 1; i >= 0; i--) {
						buffer.DiscardRange(positions[i]);
					}
					if (buffer.Available() == 0) {
						tagItems.Remove(entry.Key);
					}
				}
			}
			// Maps each tag to its requested positions; the lists are sorted ascending only when
			// cleanup ran.
			return dictionary;
		}

		public static void CheckPositions<T>(int maxPosition, List<T> removedItems) where T : class, IPathItem {
			// Counts one more copy of each item and throws on the first, scanning from the end, copied more
			// often than maxPosition allows.
			for (int i = removedItems.Count - 1; i >= 0; i--) {
				var item = removedItems[i];
				var num = item.NextIndex();
				if (num > maxPosition) {
					var message = "Out of document item order for tag " + removedItems[i].Declaration().Extra + StringTable.jbq(322) + maxPosition + StringTable.jbq(382);
					throw new ApplicationException(message);
				}
			}
		}
	}
}
