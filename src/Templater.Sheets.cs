/*
 * Expands a collection bound to a tag name into repeated copies of the template region that uses
 * that name. Both Bind overloads first turn the value into a SequenceInfo via ReadSequence.
 * ReadSequence reads the items and infers a common item type; for a source without a known count,
 * it stops after chunk items and keeps the live enumerator. ExpandCollection first offers
 * all-dictionary sequences to the SectionRenderer. Otherwise it splits the prefixed tags into
 * item-level and collection-level tags, then fills items either into one cloned templater per item
 * or into a resized region. The resized path is filled chunk by chunk, reusing the item list as a
 * fixed-size buffer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ELVIVEX.Templater;

namespace Templating
{
	/// <summary>
	/// Растягивает коллекции по тегам шаблона.
	/// </summary>
	internal sealed class SequenceExpander : IRenderRule<IEnumerable>, IRenderRule<IEnumerator>, IRowFiller
	{
		private readonly TemplateBinder binder;
		private readonly SectionRenderer renderer;
		private readonly UnprocessedHandler unprocessedHandler;
		/// <summary>
		/// Upper bound on items read at once from a source without a known count; it becomes the
		/// buffer size for the resized fill loop.
		/// </summary>
		private readonly int chunk;

		public SequenceExpander(TemplateBinder binder, SectionRenderer renderer, UnprocessedHandler unprocessedHandler, int chunk)
		{
			this.binder = binder;
			this.renderer = renderer;
			this.unprocessedHandler = unprocessedHandler;
			this.chunk = chunk;
		}

		/// <summary>
		/// An enumerator has no count, so chunking always applies; ReadSequence calls MoveNext
		/// first, so reading starts at the element after the current one.
		/// </summary>
		public bool Bind(string name, ExpansionRunner context, IEnumerator collection, bool? continuation)
		{
			// False means the value was not handled here.
			if (collection == null)
				return false;
			var type = collection.GetType();
			var enumerable = ReadSequence(default(int?), collection, type, chunk, context.Cancellation);
			return ExpandCollection(enumerable, name, context, type, collection, continuation);
		}

		public bool Bind(string name, ExpansionRunner context, IEnumerable collection, bool? continuation)
		{
			// Strings are excluded although they are IEnumerable, so they are never expanded
			// character by character.
			if (collection == null || collection is string)
				return false;
			var type = collection.GetType();
			// Collections exposing a count are read completely with no chunking.
			var enumerable = CreateSequenceInfo(collection, type, chunk, context.Cancellation);
			return ExpandCollection(enumerable, name, context, type, collection, continuation);
		}

		private bool ExpandCollection(SequenceInfo enumerable, string name, ExpansionRunner context, Type type, object value, bool? continuation)
		{
			// Chunked sequences leave both flags false, so only fully read sequences reach the
			// dictionary renderers; an empty list skips them too.
			if (enumerable.AllowDirect && enumerable.Items.Count > 0 && renderer.RenderGenericDictionaries(name, context, enumerable.Items, enumerable.ItemType, value, continuation))
				return true;
			if (enumerable.AllowNested && enumerable.Items.Count > 0 && renderer.RenderDictionaries(name, context, enumerable.Items, enumerable.ItemType, value, continuation))
				return true;
			var templater = context.templater;
			var output = context.context;
			// Item tags are looked up with the last argument true and collection tags with false;
			// the collection lookup runs against the collection's own type.
			var keys = TemplateBinder.GetTagsWithPrefix(name, templater);
			var itemLookup = binder.LookupTags(name, enumerable.ItemType, keys, true);
			var itemTags = itemLookup.Matched;
			var items = enumerable.Items;
			if (itemTags.Count == 0)
			{
				// Without item tags this handles only an empty collection with a non-empty name
				// and some prefixed tags; for example, a non-empty list whose type matches no tag
				// returns false.
				if ((name.Length <= 0) || (keys.Count <= 0) || (items.Count != 0))
					return false;
				else
				{
					// Tags matching the collection type are removed from the key set first and are
					// later processed against the collection value itself.
					var collectionLookup = binder.LookupTags(name, type, keys, false);
					var collectionTags = collectionLookup.Matched;
					foreach (var item in collectionTags)
					{
						keys.Remove(item);
					}
					// With either metadata entry, the empty region's tags are blanked in place;
					// otherwise the region is resized to zero copies.
					var keepTags = TemplaterHelper.HasMetadata(templater, keys, StringTable.Get(530)) || TemplaterHelper.HasMetadata(templater, keys, StringTable.Get(544));
					if (keepTags)
					{
						foreach (var key in keys)
						{
							TemplaterHelper.ReplaceAll(templater, key, null);
						}
					}
					else
					{
						templater.Resize(keys, 0);
					}
					if (collectionTags.Count > 0)
					{
						binder.Process(name, context, new HashSet<string>(collectionTags), type, value, default(bool?), false);
					}
					return true;
				}
			}
			else
			{
				var collectionLookup = binder.LookupTags(name, type, keys, false);
				var collectionTags = collectionLookup.Matched;
				if (collectionTags.Count > 0)
				{
					// A tag matching both the item and the collection is treated as an item tag.
					foreach (var key in itemTags)
					{
						collectionTags.Remove(key);
					}
				}
				// Item tags left unmatched are reported per item, except those handled at
				// collection level.
				var unprocessed = collectionTags.Count > 0 && itemLookup.Unmatched.Count > 0 ? itemLookup.Unmatched.Except(collectionTags).ToList() : itemLookup.Unmatched;
				var hasUnprocessed = unprocessed.Count > 0;
				output.DefineType(type, collectionLookup.Members);
				output.Object(enumerable.ItemType, itemLookup.Members);
				var descriptors = binder.BuildTagDescriptors(name, itemTags);
				// Collection-level tags are processed once, after all items, against the whole
				// collection.
				var nested = collectionTags.Count > 0 ? new HashSet<string>(collectionTags) : null;
				// With this metadata, every item gets its own clone of the template, so a chunked
				// enumerator is read to the end first. An empty list is resized away below instead.
				if (items.Count > 0 && TemplaterHelper.HasMetadata(templater, itemTags, StringTable.Get(15334)))
				{
					// After a chunked read the enumerator's Current is the first unread item, so
					// the do-while adds it before advancing.
					if (enumerable.Enumerator != null)
					{
						do
						{
							items.Add(enumerable.Enumerator.Current);
						}
						while (enumerable.Enumerator.MoveNext());
					}
					var token = context.Cancellation;
					// The original plus Count − 1 clones: for 3 items, templaters[0..2] each
					// receive one item.
					var templaters = new ITemplater[] { templater }.Concat(templater.Clone(items.Count - 1)).ToList();
					for (var index = 0; index < templaters.Count; index++)
					{
						token.ThrowIfCancellationRequested();
						var instance = new ExpansionRunner(templaters[index], output, token);
						var argument = items[index];
						binder.Process(name, descriptors, instance, keys, argument, default(bool?));
						if (hasUnprocessed)
						{
							unprocessedHandler.OnUnprocessed(name, instance.templater, unprocessed, argument);
						}
						if (nested != null)
						{
							binder.Process(name, instance, nested, type, value, default(bool?), false);
						}
					}
				}
				else
				{
					var keepTags = TemplaterHelper.HasMetadata(templater, itemTags, StringTable.Get(530)) || TemplaterHelper.HasMetadata(templater, itemTags, StringTable.Get(544));
					// extracted counts items in the current batch, and capacity keeps the first
					// batch size as the buffer length for later refills.
					var extracted = items.Count;
					var capacity = extracted;
					// Only a chunked read carries an enumerator, so hasMore starts false for fully
					// read sequences.
					var hasMore = enumerable.Enumerator != null;
					do
					{
						if (keepTags == false)
						{
							// Asks for capacity + 1 copies while more items remain and the exact
							// count on the last batch. With chunk 100 and 250 items, this gives
							// 101, 101 and then 50.
							templater.Resize(itemTags, hasMore == false ? extracted : capacity + 1);
						}
						for (var index = 0; index < extracted; index++)
						{
							var argument = items[index];
							// Run is called on the shared runner before each item is processed.
							context.Run();
							binder.Process(name, descriptors, context, keys, argument, false);
							if (hasUnprocessed)
							{
								unprocessedHandler.OnUnprocessed(name, templater, unprocessed, argument);
							}
						}
						// The buffer is refilled from index 0; stale entries past extracted are
						// never read, because the loop bound is extracted.
						extracted = 0;
						while (hasMore && extracted < capacity)
						{
							items[extracted++] = enumerable.Enumerator.Current;
							hasMore = enumerable.Enumerator.MoveNext();
						}
					}
					while (extracted > 0);
					// With keep metadata, nothing was resized, so the tags are blanked once after
					// every item is written.
					if (keepTags == true)
					{
						foreach (var key in itemTags)
						{
							TemplaterHelper.ReplaceAll(templater, key, null);
						}
					}
					if (nested != null)
					{
						binder.Process(name, context, nested, type, value, continuation, false);
					}
					else if (items.Count == 0 && unprocessed.Count > 0)
					{
						// An empty list with unmatched item tags processes all prefixed keys
						// against the collection value, with the last flag true.
						binder.Process(name, context, keys, type, value, continuation, true);
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Returns true on the fast path when the key collection is typed as strings; otherwise
		/// each key is checked, and an empty dictionary passes.
		/// </summary>
		private static bool HasOnlyStringKeys(IDictionary dictionary)
		{
			var keys = dictionary.Keys;
			if (keys is IEnumerable<string>)
				return true;
			foreach (var key in keys)
			{
				if (!(key is string))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Only ICollection or ICollection&lt;object&gt; supply a count; any other source is read
		/// with chunking allowed.
		/// </summary>
		public static SequenceInfo CreateSequenceInfo(IEnumerable collection, Type type, int chunk, CancellationToken cancellation)
		{
			int? count = null;
			var simple = collection as ICollection;
			var generic = collection as ICollection<object>;
			if (simple != null)
				count = simple.Count;
			else if (generic != null)
				count = generic.Count;
			return ReadSequence(count, collection.GetEnumerator(), type, chunk, cancellation);
		}

		private static SequenceInfo ReadSequence(int? count, IEnumerator iterator, Type type, int chunk, CancellationToken cancellation)
		{
			var hasNext = iterator.MoveNext();
			Type elementType = null;
			// A declared array element type or single generic argument is used only if it is not
			// object and is either sealed or the sequence is empty. For example, string[] gives
			// string without inspecting items.
			if (type.HasElementType && typeof(object) != type.GetElementType() && (type.GetElementType().IsSealed || !hasNext))
			{
				elementType = type.GetElementType();
			}
			else if (type.IsGenericType)
			{
				var arguments = type.GetGenericArguments();
				if (arguments.Length == 1 && typeof(object) != arguments[0])
				{
					if (arguments[0].IsSealed || !hasNext)
						elementType = arguments[0];
				}
			}
			// Starts as the first non-null item's type and widens to the nearest base class that
			// accepts later items; object is never adopted, so common then keeps its previous
			// value.
			Type common = null;
			var read = 0;
			// The capacity is the known count, or 64 when the count is unknown.
			var items = new List<object>(count.HasValue ? count.GetValueOrDefault() : 64);
			var allGeneric = true;
			var allDictionaries = true;
			while (hasNext)
			{
				var item = iterator.Current;
				allGeneric = allGeneric && (item == null || item is IDictionary<string, object>);
				// Also accepts non-generic IDictionary items whose keys are all strings; nulls
				// never clear either flag.
				allDictionaries = allDictionaries && (allGeneric || item == null || item is IDictionary && HasOnlyStringKeys(item as IDictionary));
				items.Add(item);
				if (elementType == null && item != null)
				{
					var itemType = item.GetType();
					if (common == null)
						common = itemType;
					else if (itemType != common && !common.IsAssignableFrom(itemType))
					{
						var baseType = common;
						for (; !baseType.IsAssignableFrom(itemType); baseType = baseType.BaseType)
						{
						}
						if (baseType != typeof(object))
							common = baseType;
					}
				}
				read++;
				hasNext = iterator.MoveNext();
				if (!count.HasValue && hasNext)
				{
					// Stops early only for uncounted sources with more items left, after chunk
					// items, and only if the items are not all dictionaries. The enumerator is
					// returned positioned on the next unread item.
					if (read >= chunk && !allGeneric && !allDictionaries)
						return new SequenceInfo(elementType ?? common ?? typeof(object), items, iterator);
					cancellation.ThrowIfCancellationRequested();
				}
			}
			return new SequenceInfo(elementType ?? common ?? typeof(object), items, allDictionaries, allGeneric);
		}

		/// <summary>
		/// Enumerator is non-null only for a partial read, and in that case both Allow flags stay
		/// false.
		/// </summary>
		public class SequenceInfo
		{
			public readonly Type ItemType;
			public readonly List<object> Items;
			public readonly IEnumerator Enumerator;
			public readonly bool AllowNested;
			public readonly bool AllowDirect;

			public SequenceInfo(Type itemType, List<object> items, IEnumerator enumerator)
			{
				ItemType = itemType;
				Items = items;
				Enumerator = enumerator;
			}

			public SequenceInfo(Type itemType, List<object> items, bool allowNested, bool allowDirect)
			{
				ItemType = itemType;
				Items = items;
				AllowNested = allowNested;
				AllowDirect = allowDirect;
			}
		}
	}
}
