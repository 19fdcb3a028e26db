/*
 * Renders a list of dictionaries, either non-generic IDictionary or IDictionary<string, object>,
 * into repeated template sections. Each public entry point gathers the string keys of all items,
 * puts a shared empty dictionary in place of null items, and passes the items with matching
 * key-test and value-read delegates to RenderItems. RenderItems has dictionaryTemplater group the
 * tags and matches the leftover names against the parent's type and the declared type through
 * binder. It then either gives each item its own cloned templater or resizes the shared one and
 * renders the items in order. Tags matched only by the parent are processed against the parent
 * object afterwards.
 */
using System.Collections.Generic;
using ELVIVEX.Templater;
using System.Linq;
using System;
using System.Collections;
namespace Templating
{
    internal sealed class SectionRenderer
    {
        private readonly TemplateBinder binder;
        private readonly DictionaryTemplater dictionaryTemplater;
        private readonly UnprocessedHandler unprocessedHandler;
        internal readonly int Depth;
        private readonly char nestedSeparator;
        private readonly char argumentSeparator;
        /// <summary>
        /// Stands in for null items so that each item keeps its own slot in the list; as a
        /// Dictionary&lt;string, object&gt; it fits both the IDictionary list and the generic list.
        /// </summary>
        private static readonly Dictionary<string, object> EmptyDictionary = new Dictionary<string, object>();
        /// <summary>
        /// These delegates are created on first use and reused by later calls, instead of
        /// converting the method group again on each call.
        /// </summary>
        private static Func<IDictionary, string, bool> cachedDictionaryContains;
        private static Func<IDictionary, string, object> cachedDictionaryValue;
        private static Func<IDictionary<string, object>, string, bool> cachedGenericContains;
        private static Func<IDictionary<string, object>, string, object> cachedGenericValue;
        public SectionRenderer(TemplateBinder binder, DictionaryTemplater dictionaryTemplater, UnprocessedHandler unprocessedHandler, int depth)
        {
            StartupGuard.Prepare();
            this.binder = binder;
            this.dictionaryTemplater = dictionaryTemplater;
            this.unprocessedHandler = unprocessedHandler;
            Depth = depth;
            nestedSeparator = binder.NestedSeparator;
            argumentSeparator = binder.ArgumentSeparator;
        }
        public bool RenderDictionaries(string prefix, ExpansionRunner runner, List<object> items, Type declaredType, object parent, bool? nested)
        {
            var dictionaries = new List<IDictionary>(items.Count);
            var keys = new HashSet<string>();
            // The foreach casts every element, so an element that is not an IDictionary throws
            // InvalidCastException. Keys that are not strings are left out of the key set, but
            // their dictionary is still rendered.
            foreach (IDictionary item in items)
            {
                string name;
                if (item != null)
                {
                    foreach (var key in item.Keys)
                    {
                        name = key as string;
                        if (name != null)
                        {
                            keys.Add(name);
                        }
                    }
                    dictionaries.Add(item);
                }
                else
                {
                    dictionaries.Add(EmptyDictionary);
                }
            }
            // When items exist but none has a string key, nothing is rendered and false is
            // returned. An empty list goes on to RenderItems.
            if (keys.Count == 0 && dictionaries.Count > 0)
            {
                return false;
            }
            if (cachedDictionaryContains == null)
            {
                cachedDictionaryContains = DictionaryContains;
            }
            var containsKey = cachedDictionaryContains;
            if (cachedDictionaryValue == null)
            {
                cachedDictionaryValue = DictionaryValue;
            }
            var getValue = cachedDictionaryValue;
            return RenderItems<IDictionary>(prefix, runner, keys, containsKey, getValue, dictionaries, declaredType, parent);
        }
        public bool RenderGenericDictionaries(string prefix, ExpansionRunner runner, List<object> items, Type declaredType, object parent, bool? nested)
        {
            var dictionaries = new List<IDictionary<string, object>>(items.Count);
            var keys = new HashSet<string>();
            foreach (IDictionary<string, object> item in items)
            {
                if (item != null)
                {
                    foreach (var key in item.Keys)
                    {
                        keys.Add(key);
                    }
                    dictionaries.Add(item);
                }
                else
                {
                    dictionaries.Add(EmptyDictionary);
                }
            }
            // This follows the same rule as the non-generic path: a non-empty list whose items
            // hold no keys at all reports false.
            if (keys.Count == 0 && dictionaries.Count > 0)
            {
                return false;
            }
            if (cachedGenericContains == null)
            {
                cachedGenericContains = GenericContains;
            }
            var containsKey = cachedGenericContains;
            if (cachedGenericValue == null)
            {
                cachedGenericValue = GenericValue;
            }
            var getValue = cachedGenericValue;
            return RenderItems<IDictionary<string, object>>(prefix, runner, keys, containsKey, getValue, dictionaries, declaredType, parent);
        }
        private bool RenderItems<T>(string prefix, ExpansionRunner runner, HashSet<string> keys, Func<T, string, bool> contains, Func<T, string, object> extract, List<T> items, Type declaredType, object parent)
        {
            // Both lambdas capture current. Each loop below assigns it before calling
            // RenderGroups, so the delegates read the item being rendered.
            var current = default(T);
            Func<string, bool> testContains = arg => contains(current, arg);
            Func<string, object> extractValue = arg => extract(current, arg);
            var templater = runner.templater;
            var scan = dictionaryTemplater.BuildTagGroups(prefix, keys, keys.Contains, templater);
            // When no tag is grouped for the keys, the result is true only for an empty list with
            // leftover names whose section Resize removes by setting zero copies. A non-empty list
            // returns false without resizing.
            if (scan.orderedTags.Count == 0)
            {
                return items.Count == 0 && scan.remainingNames.Count > 0 && templater.Resize(scan.remainingNames, 0);
            }
            // parent must not be null here, since its runtime type is read.
            var parentType = parent.GetType();
            var parentLookup = binder.LookupTags(prefix, parentType, scan.remainingNames, false);
            var parentTags = parentLookup.Matched;
            var declaredLookup = binder.LookupTags(prefix, declaredType, scan.remainingNames, false);
            var declaredTags = declaredLookup.Matched;
            // Names that the parent's type matches are taken out of the declared set, so they are
            // handled once against the parent and not per item.
            if (declaredTags.Count > 0)
            {
                foreach (var tag in parentTags)
                {
                    declaredTags.Remove(tag);
                }
            }
            var hasUnmatched = scan.remainingNames.Count > 0 && declaredTags.Count != scan.remainingNames.Count;
            // Example: remaining {a, b, c}, declared match {a, b}, parent match {b}. The declared
            // set becomes {a}, and since 1 is not 3, unprocessed is {c}. When neither type matched
            // anything, the whole remaining list is copied without the Except chain. When the
            // declared set covers every remaining name, unprocessed stays null.
            var unprocessed = !hasUnmatched ? null : declaredTags.Count == 0 && parentTags.Count == 0 ? scan.remainingNames.ToList() : scan.remainingNames.Except(declaredTags).Except(parentTags).ToList();
            var parentOnly = parentTags.Count > 0 ? new HashSet<string>(parentTags) : null;
            var reportUnprocessed = unprocessed != null && unprocessed.Count > 0;
            // tags is scan.matchedNames itself, so the UnionWith calls below add into that set,
            // not into a copy.
            var tags = scan.matchedNames;
            if (declaredTags.Count > 0)
            {
                tags.UnionWith(declaredTags);
            }
            // Unprocessed names join the rendered tags only under a non-empty prefix; at the top
            // level they are only reported to unprocessedHandler.
            if (unprocessed != null && unprocessed.Count != 0 && prefix.Length > 0)
            {
                tags.UnionWith(unprocessed);
            }
            var context = runner.context;
            // The context receives the parent's members, the dictionary keys and the declared
            // type's members before the descriptors are built from declaredTags.
            context.DefineType(parentType, parentLookup.Members);
            context.IncludeFields(keys);
            context.Object(declaredType, declaredLookup.Members);
            var descriptors = binder.BuildTagDescriptors(prefix, declaredTags);
            if (TemplaterHelper.HasMetadata(templater, tags, StringTable.Get(15334)))
            {
                var cancellation = runner.Cancellation;
                // Each item gets its own templater: the original first, then items.Count - 1
                // clones. Three items therefore render into the original and two copies, with
                // items[i] going into templaters[i].
                var templaters = new ITemplater[] { templater }.Concat(templater.Clone(items.Count - 1)).ToList();
                for (int index = 0; index < templaters.Count; index++)
                {
                    // Cancellation is checked before each item, and only in this branch.
                    cancellation.ThrowIfCancellationRequested();
                    current = items[index];
                    var childRunner = new ExpansionRunner(templaters[index], context, cancellation);
                    dictionaryTemplater.RenderGroups(prefix, scan.groupsByTag, tags, scan.orderedTags, descriptors, childRunner, testContains, extractValue, current, null);
                    if (reportUnprocessed)
                    {
                        unprocessedHandler.OnUnprocessed(prefix, childRunner.templater, unprocessed, current);
                    }
                    if (parentOnly != null)
                    {
                        // Parent-only tags are processed on every item's templater, not once for
                        // the whole list.
                        binder.Process(prefix, childRunner, parentOnly, parentType, parent, null, false);
                    }
                }
            }
            else
            {
                // If either metadata is present, the tags are not resized and are cleared with
                // ReplaceAll after the loop; otherwise they are first resized to one copy per
                // item.
                var keepTags = TemplaterHelper.HasMetadata(templater, tags, StringTable.Get(530)) || TemplaterHelper.HasMetadata(templater, tags, StringTable.Get(544));
                if (!keepTags)
                {
                    templater.Resize(tags, items.Count);
                }
                for (int index = 0; index < items.Count; index++)
                {
                    current = items[index];
                    // All items render through the same runner and templater, in list order.
                    runner.Run();
                    dictionaryTemplater.RenderGroups(prefix, scan.groupsByTag, tags, scan.orderedTags, descriptors, runner, testContains, extractValue, current, false);
                    if (reportUnprocessed)
                    {
                        unprocessedHandler.OnUnprocessed(prefix, templater, unprocessed, current);
                    }
                }
                if (keepTags)
                {
                    foreach (var name in tags)
                    {
                        TemplaterHelper.ReplaceAll(templater, name, null);
                    }
                }
                if (parentOnly != null)
                {
                    // In this branch the parent-only tags are processed once, on the shared
                    // templater, after every item.
                    binder.Process(prefix, runner, parentOnly, parentType, parent, false, false);
                }
            }
            return true;
        }
        private static bool DictionaryContains(IDictionary dictionary, string key)
        {
            return ContainsItem(dictionary, key);
        }
        private static object DictionaryValue(IDictionary dictionary, string key)
        {
            return GetItem(dictionary, key);
        }
        private static bool GenericContains(IDictionary<string, object> dictionary, string key)
        {
            return dictionary.ContainsKey(key);
        }
        private static object GenericValue(IDictionary<string, object> dictionary, string key)
        {
            // The generic indexer is specified to throw KeyNotFoundException for an absent key,
            // whereas GenericContains just returns false.
            return dictionary[key];
        }
        static SectionRenderer()
        {
            InitializeStrings();
            InitializeCore();
            InitializeLibrary();
        }
        internal static void InitializeLibrary()
        {
            StartupGuard.Prepare();
        }
        internal static bool ContainsItem(object dictionary, object key)
        {
            return ((IDictionary)dictionary).Contains(key);
        }
        internal static object GetItem(object dictionary, object key)
        {
            return ((IDictionary)dictionary)[key];
        }
        internal static void InitializeStrings()
        {
            StringTable.Load();
        }
        internal static void InitializeCore()
        {
            Bootstrap.Initialize();
        }
    }
}
