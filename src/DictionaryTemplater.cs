/*
 * Binds dictionary sources (a non-generic IDictionary with string keys, or an IDictionary<string,
 * object>) to template tags that start with a given path. Both Bind overloads lead to
 * ProcessInner, which calls BuildTagGroups to group the tags under each dictionary key, matches
 * the leftover tags against members of the dictionary's own type, and hands everything to
 * RenderGroups. RenderGroups renders each key's value and runs the transformers for tags that
 * carry arguments. When a value is itself a dictionary, it recurses with the nested-suffixed tag
 * as the new path, and tags nobody claims go to the unprocessed handler.
 */
namespace Templating
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using global::ELVIVEX.Templater;

    internal sealed class DictionaryTemplater : IRenderRule<IDictionary>, IRenderRule<IDictionary<string, object>>, IRowFiller
    {
        readonly UnprocessedHandler _unprocessedHandler;
        readonly IValueTransformer[] _transformers;
        readonly TemplateBinder _convention;
        /// <summary>
        /// _separator splits nested levels of a tag and _argumentSeparator starts the argument text
        /// after a key; both are read from the convention once, in the constructor.
        /// </summary>
        readonly char _separator;
        readonly char _argumentSeparator;
        readonly string _nestedSuffix;

        public DictionaryTemplater(TemplateBinder convention, IEnumerable<IValueTransformer> transformers, UnprocessedHandler unprocessedHandler)
        {
            _unprocessedHandler = unprocessedHandler;
            // Transformers are copied once into an array; RenderGroups applies them in this order,
            // each receiving the previous one's output.
            _transformers = transformers.ToArray();
            _convention = convention;
            _separator = convention.NestedSeparator;
            _argumentSeparator = convention.ArgumentSeparator;
            _nestedSuffix = convention.NestedSuffix;
        }

        public bool Bind(string path, ExpansionRunner runner, IDictionary source, bool? required)
        {
            // A non-empty path marks this dictionary as nested, so ProcessInner proceeds even when
            // no key matches a tag and reports leftover tags as unprocessed.
            return ApplyDictionary(path, runner, source, required, path.Length > 0);
        }

        internal bool ApplyDictionary(string path, ExpansionRunner runner, IDictionary source, bool? required, bool isKeyNested)
        {
            // Keys are usable only when the collection already yields strings, or for a Hashtable
            // after filtering to string keys; any other IDictionary gives null and the method
            // returns false.
            var keys = source.Keys as IEnumerable<string> ?? (source as System.Collections.Hashtable)?.Keys.OfType<string>();

            // A Hashtable with any non-string key is rejected as a whole: for keys 1 and "a" the
            // filtered count is 1 against 2, so nothing is bound.
            if ((keys == null) || (source is System.Collections.Hashtable && (source as System.Collections.Hashtable).Keys.Count != keys.Count()))
                return false;

            // A null or true required becomes true and only an explicit false passes through, so
            // ProcessInner never gets null from this route.
            return ProcessInner(
                path, runner, keys, k => source.Contains(k), k => source[k], 
                source, (required == null || required.Value) ? true : required, isKeyNested);
        }

        public bool Bind(string path, ExpansionRunner runner, IDictionary<string, object> source, bool? required)
        {
            return ApplyGenericDictionary(path, runner, source, required, path.Length > 0);
        }

        internal bool ApplyGenericDictionary(string path, ExpansionRunner runner, IDictionary<string, object> source, bool? required, bool isKeyNested)
        {
            // A null dictionary returns false without touching the runner.
            if (source == null)
                return false;

            System.Func<string, object> getValue = k => source[k];

            return ProcessInner(path, runner, source.Keys, source.ContainsKey, getValue, source, (required == null || required.Value) ? true : required, isKeyNested);
        }

        bool ProcessInner(string path, ExpansionRunner runner, IEnumerable<string> keys, System.Func<string, bool> tryGetValue, System.Func<string, object> getValue, object source, bool? required, bool isKeyNested)
        {
            var callbacks = runner.templater;
            var context = runner.context;
            var childsResult = BuildTagGroups(path, keys, tryGetValue, callbacks);

            // At the top level, a dictionary whose keys match no tag is declined with false before
            // anything is registered on the context.
            if (childsResult.orderedTags.Count == 0 && !isKeyNested)
                return false;

            var type = source.GetType();

            // Tags no key claimed are matched against members of the dictionary's runtime type;
            // the resulting descriptors reach the convention's Process at the end of RenderGroups.
            var lookup = _convention
                .LookupTags(path, type, childsResult.remainingNames, false);

            var descriptors = _convention.BuildTagDescriptors(path, lookup.Matched);

            // The context receives both the matched members and the dictionary keys before
            // RenderGroups adds any value.
            context.Object(type, lookup.Members);
            context.IncludeFields(keys);

            RenderGroups(
                path, childsResult.groupsByTag, childsResult.matchedNames,
                childsResult.orderedTags, descriptors, runner,
                tryGetValue, getValue, source, required);

            // Only nested dictionaries report leftovers here; at the top level this method does
            // not report them.
            if (isKeyNested && childsResult.remainingNames.Count > 0)
                _unprocessedHandler.OnUnprocessed(path, callbacks, childsResult.remainingNames, source);

            return true;
        }
        
        /// <summary>
        /// Assigns each template tag under the path to the first key that claims it, grouping
        /// claimed tags by the argument text that follows the key.
        /// </summary>
        internal TagScanResult BuildTagGroups(string path, IEnumerable<string> keys, System.Func<string, bool> tryGetValue, ITemplater callbacks)
        {
            // pathTags shrinks as keys claim tags, so a claimed tag is not offered to later keys,
            // and whatever is left becomes remainingNames.
            var pathTags = TemplateBinder.GetTagsWithPrefix(path, callbacks);

            var allKeys = new List<string>(pathTags.Count);
            var skipped = new HashSet<string>();
            var nested = new List<string>(pathTags.Count);

            var groups = new Dictionary<string, Dictionary<string, TagGroup>>();

            var keysContainSeparator = false;

            foreach (var sourceKey in keys)
            {
                var tag = path + sourceKey;
                var tagLength = tag.Length;

                if (!keysContainSeparator && sourceKey.Contains(_separator))
                    keysContainSeparator = true;

                // A tag belongs to the key when it equals path+key, or when it continues with
                // either separator right after that and is not itself a source key. With '.' as
                // separator and an empty path, keys "a" and "a.b" leave tag "a.b" to the second
                // key instead of letting "a" take it.
                foreach (var key in pathTags)
                    if (
                        key == tag ||
                        (
                            key.Length > tagLength && (key[tagLength] == _separator || key[tagLength] == _argumentSeparator) &&
                            key.StartsWith(tag, System.StringComparison.Ordinal) &&
                            !tryGetValue(key)
                        ))
                        nested.Add(key);

                if (nested.Count > 0)
                {
                    var childs = groups[sourceKey] = new Dictionary<string, TagGroup>(1);

                    TagGroup topLevel = null;
                    int cutOffNested;

                    //detail key _name_
                    string fullkey;

                    string cutOff;
                    TagGroup info;

                    foreach (var it in nested)
                    {
                        // Tags without arguments (the exact tag or a deeper level such as "a.b")
                        // share one group, stored under the empty string with no formatter names.
                        if (it.Length == tagLength || it[tagLength] == _separator)
                        {
                            if (topLevel == null)
                                childs[string.Empty] = topLevel = new TagGroup(tag, tag + _nestedSuffix, null);

                            topLevel.keys.Add(it);
                        }
                        else
                        {
                            // Argument tags are grouped by the text between the argument separator
                            // and the next level separator. With ':' and '.', key "Price" and tag
                            // "Price:f2.x" give fullkey "Price:f2", cutOff "f2" and formatter
                            // names from SplitArguments("f2").
                            cutOffNested = it.IndexOf(_separator, tagLength);
                            fullkey = cutOffNested == -1 ? it : it.Substring(0, cutOffNested);
                            cutOff = fullkey.Substring(fullkey.IndexOf(_argumentSeparator, tagLength) + 1);

                            if (!childs.TryGetValue(cutOff, out info))
                                childs[cutOff] = info = new TagGroup(fullkey, fullkey + _nestedSuffix, _convention.SplitArguments(cutOff));

                            info.keys.Add(it);
                        }
                    }

                    // Only keys that claimed at least one tag enter allKeys, so an orderedTags
                    // count of zero means no key matched.
                    allKeys.Add(sourceKey);
                    skipped.UnionWith(nested);
                    pathTags.ExceptWith(nested);

                    // nested is reused for the next key, so it must be emptied here.
                    nested.Clear();
                }
            }

            // Reorders keys by separator count, most first, with each position taking any later
            // key that has more separators. ["a", "a.b.c", "a.b"] becomes ["a.b.c", "a.b", "a"],
            // and keys with equal counts may change relative order.
            if (keysContainSeparator)
                for (var i = 0; i < allKeys.Count - 1; i++)
                {
                    var current = allKeys[i];
                    var currentCount = GetSeparatorsCount(current, _separator);

                    for (var k = i + 1; k < allKeys.Count; k++)
                    {
                        var candidate = allKeys[k];
                        var candidateCount = GetSeparatorsCount(candidate, _separator);

                        if (candidateCount > currentCount)
                        {
                            allKeys[i] = candidate;
                            allKeys[k] = current;
                            currentCount = candidateCount;
                            current = candidate;
                        }
                    }
                }

            return new TagScanResult(pathTags, allKeys, skipped, groups);
        }

        /// <summary>
        /// Returns occurrences plus one, because the do-while also counts the final failed search:
        /// "a" gives 1 and "a.b" gives 2. Only comparisons use it, so the offset does not matter.
        /// </summary>
        static int GetSeparatorsCount(string s, char oneOfSeparator)
        {
            var last = -1;
            var count = 0;

            do
            {
                last = s.IndexOf(oneOfSeparator, last + 1);
                count++;
            }
            while (last != -1);

            return count;
        }

        /// <summary>
        /// Renders each key group, then lets the convention process the member-matched descriptors;
        /// any Handled.WholeObject result returns early and skips that final Process call.
        /// </summary>
        public void RenderGroups(
            string path, Dictionary<string, Dictionary<string, TagGroup>> grouped, HashSet<string> leafValues,
            List<string> tags, TemplateBinder.TagDescriptor[] descriptors, ExpansionRunner runner, System.Func<string, bool> checker, System.Func<string, object> getValue, object source, bool? required)
        {
            var callbacks = runner.templater;
            var factory = runner.context;

            factory.IncludeFieldsWhere(checker, getValue);

            object value;

            foreach (var item in grouped)
            {
                var tag = item.Key;
                var fullPath = path + tag;

                // A key the source does not contain falls through to the unprocessed report below;
                // a found key ends with continue and is never reported.
                if (checker(tag))
                {
                    value = getValue(tag);
                    
                    foreach (var pair in item.Value)
                    {
                        var tagInValue = value;
                        var childTags = pair.Value;
                        var leafs = childTags.keys;

                        // Transformers run only for groups with arguments, so the plain group
                        // under the empty key always gets the raw value.
                        if (pair.Key.Length > 0)
                            foreach (var transformer in _transformers)
                                tagInValue = transformer.Transform(source, tagInValue, tag, pair.Key);

                        // Each group gets its own child runner around its possibly transformed
                        // value, sharing the callbacks and cancellation token.
                        var valueTag = new ExpansionRunner(callbacks, factory.AddValue(tag, tagInValue, childTags.formatterNames), runner.Cancellation);

                        //после конвертации значение уже может стать пустым
                        if (tagInValue == null || tagInValue == System.DBNull.Value)
                        {
                            //в этом случае в конкретном обработать конкретное значение
                            if (leafs.Contains(fullPath))
                            {
                                // When required is null, the nested marker on the full path
                                // decides. WholeObject stops all rendering and NestedTags moves to
                                // the next group; any other result falls through to render the
                                // remaining leaves with a null value.
                                var handleResult = _convention.RenderValue(callbacks, fullPath, tagInValue, required ?? TemplateBinder.HasNestedMarker(callbacks, fullPath));

                                switch (handleResult)
                                {
                                    case Handled.WholeObject:
                                        return;
                                    case Handled.NestedTags:
                                        continue;
                                }
                            }

                            //обработать как вложенный конечный объект
                            foreach (var leaf in leafs)
                            {
                                // The exact tag is skipped, since it was either rendered above or
                                // is not among the leaves.
                                if (leaf != fullPath)
                                    _convention.RenderTagWithContext(leaf, valueTag, leafs, null, required, true);
                            }
                        }
                        else
                        {
                            var tagInValueAsDictionary = (tagInValue as IDictionary);
                            var tagInValueAsGenericDictionary = (tagInValue as IDictionary<string, object>);

                            bool handledByDictionaries = false;

                            // The nested-suffixed name becomes the new path, so the inner
                            // dictionary's keys are looked up beneath this tag.
                            if (tagInValueAsDictionary != null)
                                handledByDictionaries = ApplyDictionary(childTags.lookupName, valueTag, tagInValueAsDictionary, required, true);

                            // The generic route is used only when the value is not also a
                            // non-generic IDictionary, so a value implementing both goes through
                            // ApplyDictionary alone, even if that declines it.
                            if (!handledByDictionaries && tagInValueAsGenericDictionary != null && tagInValueAsDictionary == null)
                                handledByDictionaries = ApplyGenericDictionary(childTags.lookupName, valueTag, tagInValueAsGenericDictionary, required, true);

                            // A value no dictionary route accepts is rendered as one value for all
                            // the group's leaves; only WholeObject stops the method.
                            if (!handledByDictionaries)
                            {
                                //в этом случае в конкретном обработать конкретное значение
                                var handleResult = _convention.RenderTagWithContext(childTags.name, valueTag, leafs, tagInValue, required, true);
                                if (handleResult != Handled.WholeObject)
                                    continue;

                                return;
                            }

                            // After a nested dictionary is bound, the group's own name is still
                            // rendered against its leaves with the dictionary value.
                            var handleResultByLeaf = _convention.RenderTag(childTags.name, callbacks, leafs, tagInValue, required);

                            if (handleResultByLeaf == Handled.WholeObject)
                                return;
                        }
                    }

                    continue;
                }


                // For an absent key, every tag of all its groups is collected and reported under
                // the key's full path.
                var unsorted = new List<string>(leafValues.Count);

                foreach (var it in item.Value)
                    unsorted.AddRange(it.Value.keys);

                _unprocessedHandler.OnUnprocessed(fullPath, callbacks, unsorted, source);
            }

            // Reached only when no handler returned WholeObject.
            _convention.Process(path, descriptors, runner, leafValues, source, required);
        }

        /// <summary>
        /// Holds the tags one key claimed for one argument text. name includes the arguments,
        /// lookupName adds the nested suffix and is the path for a nested dictionary, and
        /// formatterNames is null for the plain group.
        /// </summary>
        public class TagGroup
        {
            public readonly HashSet<string> keys = new HashSet<string>();
            public readonly string name;
            public readonly string lookupName;
            public readonly string[] formatterNames;

            public TagGroup(string name, string lookupName, string[] formatterNames)
            {
                this.name = name;
                this.lookupName = lookupName;
                this.formatterNames = formatterNames;
            }
        }

        /// <summary>
        /// remainingNames are path tags no key claimed, orderedTags the claiming keys sorted by
        /// separator count, and matchedNames every claimed tag; groupsByTag maps key, then argument
        /// text, to its group.
        /// </summary>
        public struct TagScanResult
        {
            public readonly HashSet<string> remainingNames;
            public readonly List<string> orderedTags;
            public readonly HashSet<string> matchedNames;
            public readonly Dictionary<string, Dictionary<string, TagGroup>> groupsByTag;

            public TagScanResult(HashSet<string> remainingNames, List<string> orderedTags, HashSet<string> matchedNames, Dictionary<string, Dictionary<string, TagGroup>> groupsByTag)
            {
                this.remainingNames = remainingNames;
                this.orderedTags = orderedTags;
                this.matchedNames = matchedNames;
                this.groupsByTag = groupsByTag;
            }
        }
    }
}
