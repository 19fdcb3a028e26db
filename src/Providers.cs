/*
 * Implements two IValueConverter formatters and a generic ordered buffer. SegmentResolver and
 * KeyPartSplitter each act only when the format starts with their own literal prefix from
 * StringTable. SegmentResolver parses one or two numbers after that prefix and returns a
 * substring. KeyPartSplitter picks one of several text parts by a boolean or null value.
 * SlidingBuffer keeps items in items[head..count), inserts them in order and links them through
 * per-tag lists; FindNext caches learned distances in offsets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Templating
{
	internal sealed class SegmentResolver : IValueConverter
	{
		/// <summary>
		/// Parses the decimal digits in text[start..end) into number and fails on the first
		/// non-digit.
		/// </summary>
		private static bool TryParseDigits(int start, int end, string text, out int number)
		{
			number = 0;
			for (int index = start; index < end; index++)
			{
				char digit = CharAt(text, index);
				if (digit < '0' || digit > '9')
				{
					return false;
				}

				number = number * 10 + digit - 48;
			}

			// With start == end the loop is skipped, so an empty digit run still succeeds with
			// number 0 as long as start lies inside text.
			return start < GetLength(text);
		}

		/// <summary>
		/// Returns null as null and returns the value unchanged when the prefix is absent or a
		/// number fails to parse, so the result is not always a string.
		/// </summary>
		public object ConvertValue(object value, string format)
		{
			if (value == null)
			{
				return value;
			}

			if (!StartsWithIgnoreCase(format, StringTable.jbq(46382), System.StringComparison.OrdinalIgnoreCase))
			{
				return value;
			}

			int comma = format.IndexOf(',', GetLength(GetLiteral(46382)));
			if (comma == -1)
			{
				int start;
				// The final character of format is never parsed, so the digits sit between the
				// prefix and that last character.
				if (!TryParseDigits(((string)GetLiteral(46382)).Length, GetLength(format) - 1, format, out start))
				{
					return value;
				}

				string text = value.ToString();
				// A start equal to the length yields an empty string through Substring; a larger
				// start short-circuits to string.Empty.
				if (start <= GetLength(text))
				{
					return SubstringFrom(text, start);
				}

				return string.Empty;
			}

			// With two numbers, for example offset 3 and length 4, "abcdefghij" gives "defg",
			// while "abcde" is too short and gives "de" from SubstringFrom.
			string source = value.ToString();
			int offset;
			if (!TryParseDigits(((string)GetLiteral(46382)).Length, comma, format, out offset))
			{
				return value;
			}

			int length;
			if (!TryParseDigits(comma + 1, GetLength(format) - 1, format, out length))
			{
				return value;
			}

			if (GetLength(source) < offset)
			{
				return string.Empty;
			}

			if (GetLength(source) < offset + length)
			{
				return SubstringFrom(source, offset);
			}

			return source.Substring(offset, length);
		}

		public SegmentResolver()
		{
			InitModule();
		}

		/// <summary>
		/// Static construction loads StringTable before any instance can call GetLiteral.
		/// </summary>
		static SegmentResolver()
		{
			StringTable.Load();
			InitStatics();
		}

		internal static char CharAt(object text, int index)
		{
			return ((string)text)[index];
		}

		internal static int GetLength(object text)
		{
			return ((string)text).Length;
		}

		internal static bool StartsWithIgnoreCase(object text, object prefix, System.StringComparison comparison)
		{
			return ((string)text).StartsWith((string)prefix, comparison);
		}

		internal static object GetLiteral(int id)
		{
			return StringTable.jbq(id);
		}

		internal static object SubstringFrom(object text, int index)
		{
			return ((string)text).Substring(index);
		}

		internal static void InitModule()
		{
			StartupGuard.Prepare();
		}

		internal static void InitStatics()
		{
			Bootstrap.Initialize();
		}
	}

	/// <summary>
	/// Live items occupy items[head..count); slots below head are consumed but not yet compacted,
	/// so Available is count minus head.
	/// </summary>
	internal sealed class SlidingBuffer<T0> where T0 : class, IPathItem
	{
		private static readonly string[] EmptyNames;
		private T0[] items;
		private int head;
		private int count;
		private readonly Dictionary<string, List<T0>> tagged;
		private string[] names;
		/// <summary>
		/// Holds the index of the last sorted insert as a search hint; -1 means none, and every
		/// operation that shifts items resets it.
		/// </summary>
		private int lastInsert;
		private int listCapacity;
		private static int[] EmptyOffsets;
		/// <summary>
		/// Stores a learned distance per tag-list position and is shared by all tags, since it is
		/// indexed by position only; -1 marks an unknown slot.
		/// </summary>
		private int[] offsets;
		private string lastTag;
		private List<T0> lastList;
		private int lastPosition;

		/// <summary>
		/// Collects the distinct argument names of all live items, leaving the shared empty array
		/// when none exist, and sizes new tag lists to the current count.
		/// </summary>
		public void Initialize()
		{
			HashSet<string> found = new HashSet<string>();
			for (int index = head; index < count; index++)
			{
				string[] itemNames = items[index].Declaration().Arguments;
				for (int nameIndex = 0; nameIndex < itemNames.Length; nameIndex++)
				{
					found.Add(itemNames[nameIndex]);
				}
			}

			if (found.Count != 0)
			{
				names = new string[found.Count];
				found.CopyTo(names);
			}

			listCapacity = count;
		}

		[System.Runtime.CompilerServices.SpecialName]
		public string[] NameList()
		{
			return names;
		}

		public T0 Current()
		{
			return items[head];
		}

		public T0 Peek(int index)
		{
			if (head + index >= count)
			{
				return default(T0);
			}

			return items[head + index];
		}

		public void Advance()
		{
			head++;
		}

		/// <summary>
		/// Removes the live item at relative position index and compacts at the same time. For
		/// example, head 2, count 6 and index 1 drop items[3] and leave count 3.
		/// </summary>
		public void DiscardRange(int index)
		{
			if (index == 0)
			{
				head++;
				return;
			}

			if (head != 0)
			{
				Array.Copy(items, head, items, 0, index);
			}

			count -= 1 + head;
			if (index != count)
			{
				Array.Copy(items, index + head + 1, items, index, count - index);
			}

			head = 0;
			lastInsert = -1;
		}

		/// <summary>
		/// Compacts first, then removes the first reference-equal match; when nothing matches, the
		/// buffer is only compacted.
		/// </summary>
		public void Remove(T0 item)
		{
			if (head != 0)
			{
				Array.Copy(items, head, items, 0, count - head);
			}
			count -= head;
			head = 0;
			for (int index = 0; index < count; index++)
			{
				if (!System.Object.ReferenceEquals(items[index], item))
				{
					continue;
				}

				if (index == 0)
				{
					head++;
					return;
				}

				count--;
				lastInsert = -1;
				if (index != count)
				{
					Array.Copy(items, index + 1, items, index, count - index);
				}

				return;
			}
		}

		[System.Runtime.CompilerServices.SpecialName]
		public int Available()
		{
			return count - head;
		}

		public IEnumerable<T0> Remaining()
		{
			return System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(items, head), count - head);
		}

		/// <summary>
		/// Binary search finds the first live item for which isAfter is true, which presumes
		/// isAfter is false for a leading run of items and true for the rest. The array doubles
		/// when full.
		/// </summary>
		public void InsertSorted(T0 item, Func<T0, bool> isAfter)
		{
			if (count == items.Length)
			{
				Array.Resize(ref items, count * 2);
			}

			// When the live region is empty, or its last item is not after the new one, the new
			// item is simply appended.
			if (head == count)
			{
				items[count] = item;
			}
			else
			{
				int middle = count - 1;
				T0 current = items[middle];
				if (!isAfter(current))
				{
					items[count] = item;
				}
				else
				{
					int low = head;
					int high = middle;
					// The previous insert point narrows the search only when it lies strictly
					// inside the bounds, which helps runs of neighbouring inserts.
					if (lastInsert > low && lastInsert < high)
					{
						if (isAfter(items[lastInsert + 1]))
						{
							high = lastInsert + 1;
						}

						if (!isAfter(items[lastInsert]))
						{
							low = lastInsert + 1;
						}

						middle = lastInsert + 1;
					}
					else
					{
						middle = low + (high - low) / 2;
					}

					while (low < high)
					{
						current = items[middle];
						if (isAfter(current))
						{
							high = middle;
						}
						else
						{
							low = middle + 1;
						}

						middle = low + (high - low) / 2;
					}

					Array.Copy(items, low, items, low + 1, count - low);
					items[low] = item;
					lastInsert = low;
				}
			}
			count++;
		}

		/// <summary>
		/// Lists are not deduplicated, so adding an item twice lists it twice.
		/// </summary>
		public void AddToTag(string tag, T0 item)
		{
			List<T0> list;
			if (!tagged.TryGetValue(tag, out list))
			{
				list = new List<T0>(listCapacity);
				tagged[tag] = list;
			}

			list.Add(item);
		}

		/// <summary>
		/// Returns the head-relative index of the item that follows item in the tag's list, or -1
		/// when item is absent or last.
		/// </summary>
		public int FindNext(string tag, int offset, T0 item)
		{
			List<T0> list;
			if (lastTag == tag)
			{
				list = lastList;
			}
			else if (!tagged.TryGetValue(tag, out list))
			{
				return -1;
			}

			// Before falling back to IndexOf, tries the position just after the previous match.
			int position = lastPosition < list.Count && System.Object.ReferenceEquals(list[lastPosition], item) ? lastPosition : list.IndexOf(item);
			if (position == -1)
			{
				lastPosition = 0;
				return -1;
			}

			// At the end of a list the whole tag is dropped once every item in it reports IsSealed as
			// true.
			if (position == list.Count - 1)
			{
				bool allDone = item.IsSealed();
				for (int index = list.Count - 2; allDone && index >= 0; index--)
				{
					T0 previous = list[index];
					allDone = previous.IsSealed();
				}
				if (allDone)
				{
					tagged.Remove(tag);
					lastTag = null;
					lastList = null;
				}

				lastPosition = 0;
				return -1;
			}

			lastPosition = position + 1;
			lastTag = tag;
			lastList = list;
			// Grows offsets to cover every position that has a successor and marks the new slots
			// unknown.
			if (offsets.Length < list.Count - 1)
			{
				int oldLength = offsets.Length;
				Array.Resize(ref offsets, list.Count - 1);
				for (int index = oldLength; index < offsets.Length; index++)
				{
					offsets[index] = -1;
				}
			}

			T0 next = list[position + 1];
			int known = offsets[position];
			if (known >= 0)
			{
				// First checks whether the successor sits one slot earlier than predicted and then
				// stores the smaller distance. For example, known 5, offset 2, head 0 and position
				// 1 give guess 7, which checks items[5] and stores 3.
				int guess = known + offset + head;
				if (guess > position && guess - position < count && System.Object.ReferenceEquals(next, items[guess - position - 1]))
				{
					offsets[position] = known - position - 1;
					return guess - position - 1 - head;
				}
				if (guess >= 0 && guess < count && System.Object.ReferenceEquals(next, items[guess]))
				{
					return guess - head;
				}
			}

			// A linear scan relearns the distance whenever the cached guess misses.
			for (int index = head; index < count; index++)
			{
				if (System.Object.ReferenceEquals(next, items[index]))
				{
					int found = index - head;
					offsets[position] = found - offset;
					return found;
				}
			}

			return -1;
		}

		/// <summary>
		/// Shifts the live region to index 0 so that head becomes 0.
		/// </summary>
		public void Compact()
		{
			if (head == 0)
			{
				return;
			}

			Array.Copy(items, head, items, 0, count - head);
			count -= head;
			lastInsert = -1;
			head = 0;
		}

		public SlidingBuffer()
		{
			StartupGuard.Prepare();
			items = new T0[16];
			tagged = new Dictionary<string, List<T0>>();
			names = SlidingBuffer<T0>.EmptyNames;
			lastInsert = -1;
			listCapacity = 4;
			offsets = SlidingBuffer<T0>.EmptyOffsets;
		}

		static SlidingBuffer()
		{
			StringTable.Load();
			Bootstrap.Initialize();
			StartupGuard.Prepare();
			SlidingBuffer<T0>.EmptyNames = new string[0];
			SlidingBuffer<T0>.EmptyOffsets = new int[0];
		}
	}

	/// <summary>
	/// Returns a part for bool, null or DBNull values only. For body "yes,no,none", true gives
	/// "yes", false gives "no" and null gives "none".
	/// </summary>
	internal sealed class KeyPartSplitter : IValueConverter
	{
		private static readonly ConcurrentDictionary<string, string[]> PartsCache;

		public object ConvertValue(object value, string format)
		{
			if (!(value is bool) && value != null && value != System.DBNull.Value)
			{
				return value;
			}

			if (!StartsWithIgnoreCase(format, GetLiteral(46406), System.StringComparison.OrdinalIgnoreCase))
			{
				return value;
			}

			string[] parts;
			if (!PartsCache.TryGetValue(format, out parts))
			{
				// The body lies between the prefix and the final character of format.
				string body = (string)SubstringAt(format, ((string)GetLiteral(46406)).Length, format.Length - ((string)GetLiteral(46406)).Length - 1);
				// Commas take precedence, and '/' splits only a body without any comma.
				if (body.IndexOf(',') == -1)
				{
					parts = (string[])SplitParts(body, new char[] { '/' });
				}
				else
				{
					parts = body.Split(new char[] { ',' });
				}

				// Concurrent callers may each split the same format; TryAdd keeps the first
				// result, and the arrays are equal anyway.
				PartsCache.TryAdd(format, parts);
			}

			// Null and DBNull always take the last part, so with "yes/no" a null value gives "no".
			if (value == null || value == System.DBNull.Value)
			{
				return parts[parts.Length - 1];
			}

			// A single part cannot serve both boolean values, so a format with one part fails for
			// any bool.
			if (parts.Length == 1)
			{
				throw new System.ArgumentException((string)ConcatStrings(GetLiteral(46420), format));
			}

			if (!(bool)value)
			{
				return parts[1];
			}

			return parts[0];
		}

		public KeyPartSplitter()
		{
			InitModule();
		}

		static KeyPartSplitter()
		{
			InitStatics();
			Bootstrap.Initialize();
			StartupGuard.Prepare();
			PartsCache = new ConcurrentDictionary<string, string[]>();
		}

		internal static object GetLiteral(int id)
		{
			return StringTable.jbq(id);
		}

		internal static bool StartsWithIgnoreCase(object text, object prefix, System.StringComparison comparison)
		{
			return ((string)text).StartsWith((string)prefix, comparison);
		}

		internal static object SubstringAt(object text, int index, int length)
		{
			return ((string)text).Substring(index, length);
		}

		internal static object SplitParts(object text, object separators)
		{
			return ((string)text).Split((char[])separators);
		}

		internal static object ConcatStrings(object first, object second)
		{
			return string.Concat((string)first, (string)second);
		}

		internal static void InitModule()
		{
			StartupGuard.Prepare();
		}

		internal static void InitStatics()
		{
			StringTable.Load();
		}
	}
}
