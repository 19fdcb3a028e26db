/*
 * Binds an object's members to template tags that start with a prefix, where each tag names a
 * member and may carry arguments after ArgumentSeparator and a nested path after NestedSeparator.
 * LookupTags reflects over the value's runtime type once and caches the result.
 * BuildTagDescriptors then parses the matching tags. Process reads each member value, runs the
 * transformers, and renders it through RenderValue or RenderNested, which apply the converters and
 * handlers to the tag metadata and replace tags in the ITemplater. Nested members recurse through
 * BindNested, which first offers the value to the rule set's other rules through a delegate
 * compiled per runtime type. Tags left unmatched go to the unprocessed handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

using ELVIVEX.Templater;

using System.Linq.Expressions;

namespace Templating
{
    sealed partial class TemplateBinder : IRenderRule<object>, IRowFiller
    {
        /// <summary>
        /// Called on every BindNested, so each nested bind uses the rule set the delegate returns
        /// at that moment.
        /// </summary>
        readonly Func<TemplateRuleSet> getRuleSet;
        readonly IValueTransformer[] transformers;
        readonly IValueConverter[] converters;
        readonly HandlerContract[] handlers;
        readonly UnprocessedHandler unprocessedHandler;
        /// <summary>
        /// Maps each excluded member name to the declaring types of the excluded members. It is
        /// null when the excluded set was empty, which IsExcluded reads as "nothing excluded".
        /// </summary>
        readonly Dictionary<string, Type[]> excludedMembers;
        public readonly char NestedSeparator;
        public readonly char ArgumentSeparator;
        /// <summary>
        /// The separator as a string. It is appended to a tag to form the prefix of its nested
        /// tags: with '.', tag "a" gives "a.".
        /// </summary>
        public readonly string NestedSuffix;
        /// <summary>
        /// Per inspected type, maps member name to member type. LookupTags fills it, and Process
        /// hands it to the output context with output.Object.
        /// </summary>
        readonly ConcurrentDictionary<Type, Dictionary<string, Type>> memberCache = new ConcurrentDictionary<Type, Dictionary<string, Type>>(1, 17);
        static readonly List<string> EmptyTags = new List<string>();
        /// <summary>
        /// Static, with one split cache per argument separator, so every binder using the same
        /// separator shares its split results.
        /// </summary>
        static readonly ConcurrentDictionary<char, ConcurrentDictionary<string, string[]>> SplitCaches = new ConcurrentDictionary<char, ConcurrentDictionary<string, string[]>>();
        readonly ConcurrentDictionary<string, string[]> splitCache;
        static readonly TagLookup EmptyLookup = new TagLookup(EmptyTags, EmptyTags, null);
        /// <summary>
        /// Per runtime type, a compiled delegate that calls TryOtherRules&lt;T&gt; closed over that
        /// type.
        /// </summary>
        readonly ConcurrentDictionary<Type, Func<BindingContext, object, bool>> dispatchCache = new ConcurrentDictionary<Type, Func<BindingContext, object, bool>>(1, 17);
        
        /// <summary>
        /// Both parameter expressions are shared by every lambda compiled in BindNested.
        /// </summary>
        static readonly ParameterExpression ContextParameter = Expression.Parameter(typeof(BindingContext));
        static readonly ParameterExpression ValueParameter = Expression.Parameter(typeof(object));
        /// <summary>
        /// Used only for its MethodInfo: BindNested recovers the generic definition from it and
        /// closes it over each runtime type.
        /// </summary>
        static readonly Func<BindingContext, object, bool> DispatchTemplate = TryOtherRules<object>;
        
        static readonly TagDescriptor[] NoDescriptors = new TagDescriptor[0];

        /// <summary>
        /// ToArray gives the binder its own arrays of transformers, converters and handlers. The
        /// excluded members are grouped by name, and each name is mapped to the declaring types of
        /// its members.
        /// </summary>
        public TemplateBinder(Func<TemplateRuleSet> ruleSet, IEnumerable<IValueTransformer> valueTransformers, IEnumerable<IValueConverter> valueConverters, IEnumerable<HandlerContract> tagHandlers, UnprocessedHandler unprocessed, HashSet<MemberInfo> excluded, char nestedSeparator, char argumentSeparator)
        {
            getRuleSet = ruleSet;
            transformers = valueTransformers.ToArray();
            converters = valueConverters.ToArray();
            handlers = tagHandlers.ToArray();
            unprocessedHandler = unprocessed;
            excludedMembers = excluded.Count == 0 ? null : excluded.GroupBy(GetMemberName).Select(ToGroup).ToDictionary(GetGroupName, GetGroupTypes);
            NestedSeparator = nestedSeparator;
            ArgumentSeparator = argumentSeparator;
            NestedSuffix = nestedSeparator.ToString();
            ConcurrentDictionary<string, string[]> cache;
            // Reuses the static cache already registered for this separator, otherwise creates and
            // registers one.
            if (!SplitCaches.TryGetValue(argumentSeparator, out cache))
            {
                SplitCaches[argumentSeparator] = cache = new ConcurrentDictionary<string, string[]>();
            }
            splitCache = cache;
        }

        /// <summary>
        /// Memoizes string.Split on ArgumentSeparator. With ',', "a,b" gives ["a","b"]. The loop
        /// stores the split and re-reads it until the lookup succeeds. The returned array is the
        /// one held in the cache, shared by every caller passing the same text.
        /// </summary>
        public string[] SplitArguments(string text)
        {
            string[] strings;
            while (!splitCache.TryGetValue(text, out strings))
            {
                splitCache[text] = strings = text.Split(ArgumentSeparator);
            }
            return strings;
        }

        /// <summary>
        /// True when a member of this name was excluded on a declaring type related to `type` by
        /// assignability in either direction. Excluding Base.Id therefore excludes Id on a derived
        /// type, and the reverse.
        /// </summary>
        static bool IsExcluded(Type type, Dictionary<string, Type[]> excluded, string name)
        {
            if (excluded == null)
            {
                return false;
            }
            Type[] declaringTypes;
            if (!excluded.TryGetValue(name, out declaringTypes))
            {
                return false;
            }
            foreach (var candidate in declaringTypes)
            {
                if (candidate.IsAssignableFrom(type) || type.IsAssignableFrom(candidate))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// On the first sight of a type, builds its member map from the type plus its public
        /// interfaces. Properties without index parameters and methods with a return value and no
        /// parameters are kept unless excluded. Fields are added without the exclusion check. A
        /// later type in the list overwrites an earlier entry of the same name. Tags outside the
        /// prefix are neither matched nor unmatched.
        /// </summary>
        public TagLookup LookupTags(string prefix, Type type, HashSet<string> tags, bool collectUnmatched)
        {
            if (tags.Count == 0)
            {
                // Returns the shared lookup whose Members is null, without inspecting the type.
                return EmptyLookup;
            }
            Dictionary<string, Type> members;
            if (!memberCache.TryGetValue(type, out members))
            {
                members = new Dictionary<string, Type>();
                var types = new List<Type>(2);
                types.Add(type);
                foreach (var iface in type.GetInterfaces())
                {
                    if (iface.IsPublic)
                    {
                        types.Add(iface);
                    }
                }
                foreach (var current in types)
                {
                    foreach (var property in current.GetProperties())
                    {
                        if (property.GetIndexParameters().Length == 0 && !IsExcluded(current, excludedMembers, property.Name))
                        {
                            members[property.Name] = property.PropertyType;
                        }
                    }
                    foreach (var field in current.GetFields())
                    {
                        members[field.Name] = field.FieldType;
                    }
                    foreach (var method in current.GetMethods())
                    {
                        if (method.ReturnType != null && method.ReturnType != typeof(void) && method.GetParameters().Length == 0 && !IsExcluded(current, excludedMembers, method.Name))
                        {
                            members[method.Name] = method.ReturnType;
                        }
                    }
                }
                // If another thread added this type first, this call still uses the map it built
                // itself.
                memberCache.TryAdd(type, members);
            }
            {
                List<string> matched = new List<string>(tags.Count);
                {
                    // Starts as the shared empty list and is replaced by a new list on the first
                    // unmatched tag, so EmptyTags itself is never added to.
                    var unmatched = EmptyTags;
                    foreach (var tag in tags)
                    {
                        if (tag.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            // The member key is the text after the prefix, cut at the nested
                            // separator and then at the argument separator. With prefix "o.", '.'
                            // and ',', the tag "o.Name,upper.First" yields the key "Name".
                            int index = tag.IndexOf(NestedSeparator, prefix.Length);
                            string name = index < 0 ? tag.Substring(prefix.Length) : tag.Substring(prefix.Length, index - prefix.Length);
                            int argumentIndex = name.IndexOf(ArgumentSeparator);
                            string key = argumentIndex == -1 ? name : name.Substring(0, argumentIndex);
                            if (members.ContainsKey(key))
                            {
                                matched.Add(tag);
                            }
                            else if (collectUnmatched)
                            {
                                if (unmatched.Count == 0)
                                {
                                    unmatched = new List<string>(1);
                                }
                                unmatched.Add(tag);
                            }
                        }
                    }
                    return new TagLookup(matched, unmatched, members);
                }
            }
        }

        /// <summary>
        /// Renders only a non-empty tag present in the set. A null replaceAll falls back to whether
        /// the tag's metadata carries the nested marker.
        /// </summary>
        public Handled RenderTag(string tag, ITemplater templater, HashSet<string> tags, object value, bool? replaceAll)
        {
            return tag.Length > 0 && tags.Contains(tag) ? RenderValue(templater, tag, value, replaceAll ?? HasNestedMarker(templater, tag)) : Handled.Nothing;
        }

        /// <summary>
        /// Tries the tag itself first; a WholeObject or NestedTags result ends the call. A null or
        /// DBNull value then counts as ThisTag. Any other value is bound as a nested object under
        /// tag + NestedSuffix.
        /// </summary>
        public Handled RenderTagWithContext(string tag, ExpansionRunner runner, HashSet<string> tags, object value, bool? replaceAll, bool handleUnprocessed)
        {
            var templater = runner.templater;
            if (tag.Length > 0 && tags.Contains(tag))
            {
                var result = RenderValue(templater, tag, value, replaceAll ?? HasNestedMarker(templater, tag));
                if (result == Handled.WholeObject || result == Handled.NestedTags)
                {
                    return result;
                }
            }
            return value == null || value is DBNull ? Handled.ThisTag : BindNested(tag + NestedSuffix, runner, tags, value, replaceAll, handleUnprocessed) ? Handled.NestedTags : Handled.Nothing;
        }

        /// <summary>
        /// The rule set's other rules get the first chance at the value. Only when none binds it
        /// does the reflective Process run, with this prefix and the value's runtime type.
        /// </summary>
        bool BindNested(string prefix, ExpansionRunner runner, HashSet<string> tags, object value, bool? replaceAll, bool handleUnprocessed)
        {
            if (value == null || value is DBNull)
            {
                return false;
            }
            Type type = value.GetType();
            Func<BindingContext, object, bool> function;
            if (!dispatchCache.TryGetValue(type, out function))
            {
                // For an int value this closes TryOtherRules<int>. The Convert expression then
                // unboxes the object argument to int.
                var method = DispatchTemplate.Method.GetGenericMethodDefinition().MakeGenericMethod(type);
                var data = Expression.Convert(ValueParameter, type);
                var call = Expression.Call(method, ContextParameter, data);

                var lambda = Expression.Lambda<Func<BindingContext, object, bool>>(call, new ParameterExpression[] { ContextParameter, ValueParameter });

                function = lambda.Compile();
                // If another thread cached a delegate first, the one compiled here is still used
                // for this call.
                dispatchCache.TryAdd(type, function);
            }

            return function(new BindingContext(getRuleSet(), prefix, runner, replaceAll), value) || Process(prefix, runner, tags, type, value, replaceAll, handleUnprocessed);
        }

        /// <summary>
        /// An empty prefix copies every tag; otherwise tags are kept by ordinal prefix match.
        /// </summary>
        public static HashSet<string> GetTagsWithPrefix(string prefix, ITemplater templater)
        {
            if (prefix.Length == 0)
            {
                return new HashSet<string>(templater.Tags);
            }
            HashSet<string> strings = new HashSet<string>();
            foreach (string tag in templater.Tags)
            {
                if (tag.StartsWith(prefix, StringComparison.Ordinal))
                {
                    strings.Add(tag);
                }
            }
            return strings;
        }

        /// <summary>
        /// Entry point. replaceAll defaults to true at the root (empty prefix) and false under a
        /// prefix. Unmatched tags are reported only when a prefix is given.
        /// </summary>
        public bool Bind(string prefix, ExpansionRunner runner, object value, bool? replaceAll)
        {
            var templater = runner.templater;
            var tags = GetTagsWithPrefix(prefix, templater);
            replaceAll = replaceAll == null ? prefix.Length == 0 : replaceAll;
            return value == null || value is DBNull ? RenderTag(prefix, templater, tags, value, replaceAll) != Handled.Nothing : Process(prefix, runner, tags, value.GetType(), value, replaceAll, prefix.Length > 0);
        }

        /// <summary>
        /// When nothing was processed and unmatched tags are not being handled, returns false
        /// before the type is recorded on the output. Otherwise records the type and its members
        /// and reports any unmatched tags.
        /// </summary>
        public bool Process(string prefix, ExpansionRunner context, HashSet<string> tags, Type type, object data, bool? replaceAll, bool handleUnprocessed)
        {
            var templater = context.templater;
            var output = context.context;
            var lookup = LookupTags(prefix, type, tags, handleUnprocessed);
            var descriptors = BuildTagDescriptors(prefix, lookup.Matched);
            bool processed = Process(prefix, descriptors, context, tags, data, replaceAll);
            if (!processed && !handleUnprocessed)
            {
                return false;
            }
            output.Object(type, lookup.Members);
            if (handleUnprocessed && lookup.Unmatched.Count > 0)
            {
                unprocessedHandler.OnUnprocessed(prefix, templater, lookup.Unmatched, data);
            }
            return true;
        }

        /// <summary>
        /// Parses each tag into a member name, an optional argument array and an optional parent
        /// tag. With prefix "o.", '.' and ',': "o.Name" gives Name; "o.Name,up" gives Name with
        /// ["up"]; "o.Addr.City" gives Addr with parent "o.Addr."; "o.Addr,x.City" gives Addr with
        /// ["x"] and parent "o.Addr,x.".
        /// </summary>
        public TagDescriptor[] BuildTagDescriptors(string prefix, List<string> tags)
        {
            if (tags.Count == 0)
            {
                return NoDescriptors;
            }
            TagDescriptor[] descriptors = new TagDescriptor[tags.Count];
            int nextFree = -1;
            for (int i = 0; i < tags.Count; i++)
            {
                string tag = tags[i];
                string rest = tag.Substring(prefix.Length);
                int nestedIndex = rest.IndexOf(NestedSeparator);
                int argumentIndex = rest.IndexOf(ArgumentSeparator);
                if (nestedIndex == -1 && argumentIndex == -1)
                {
                    descriptors[i] = new TagDescriptor(tag, rest, null, null);
                }
                else if (nestedIndex == -1)
                {
                    descriptors[i] = new TagDescriptor(tag, rest.Substring(0, argumentIndex), SplitArguments(rest.Substring(argumentIndex + 1)), null);
                }
                else if (argumentIndex == -1 || nestedIndex < argumentIndex)
                {
                    descriptors[i] = new TagDescriptor(tag, rest.Substring(0, nestedIndex), null, tag.Substring(0, nestedIndex + 1 + prefix.Length));
                }
                else
                {
                    descriptors[i] = new TagDescriptor(tag, rest.Substring(0, argumentIndex), SplitArguments(rest.Substring(argumentIndex + 1, nestedIndex - argumentIndex - 1)), tag.Substring(0, nestedIndex + 1 + prefix.Length));
                }
            }
            // Swaps descriptors without a parent ahead of those with one, so Process renders plain
            // tags before binding nested objects. nextFree is where the search for the next
            // parentless descriptor resumes. Once none remain, the rest are all nested and the
            // loop stops. Swapping does not keep the original order. Example: [N1, P1, N2] becomes
            // [P1, N1, N2].
            for (int r = 0; r < descriptors.Length; r++)
            {
                var descriptor = descriptors[r];
                if (descriptor.ParentTag != null)
                {
                    var start = nextFree <= r ? r + 1 : nextFree;
                    bool swapped = false;
                    for (int x = start; x < descriptors.Length; x++)
                    {
                        var candidate = descriptors[x];
                        if (candidate.ParentTag == null)
                        {
                            nextFree = x + 1;
                            descriptors[r] = candidate;
                            descriptors[x] = descriptor;
                            swapped = true;
                            break;
                        }
                    }
                    if (!swapped)
                    {
                        break;
                    }
                }
            }
            return descriptors;
        }

        /// <summary>
        /// Renders the prefix tag itself when there is no data or no descriptor. Otherwise handles
        /// each descriptor whose parent has not already been handled. The member's runtime type is
        /// read once, lazily.
        /// </summary>
        public bool Process(string prefix, TagDescriptor[] properties, ExpansionRunner context, HashSet<string> tags, object data, bool? replaceAll)
        {
            var templater = context.templater;
            var output = context.context;
            if (data == null || data is DBNull || properties.Length == 0)
            {
                return RenderTag(prefix, templater, tags, data, replaceAll) != Handled.Nothing;
            }
            Type type = null;
            HashSet<string> handledParents = null;
            for (int i = 0; i < properties.Length; i++)
            {
                TagDescriptor descriptor = properties[i];
                if (descriptor.ParentTag == null || handledParents == null || !handledParents.Contains(descriptor.ParentTag))
                {
                    if (type == null)
                    {
                        type = data.GetType();
                    }
                    object value = descriptor.GetValue(type, data);
                    if (descriptor.Arguments != null)
                    {
                        // Every transformer sees every argument in turn, each taking the previous
                        // result. With two arguments and two transformers the value passes through
                        // four calls.
                        foreach (string argument in descriptor.Arguments)
                        {
                            foreach (IValueTransformer transformer in transformers)
                            {
                                value = transformer.Transform(data, value, descriptor.Name, argument);
                            }
                        }
                    }
                    ExpansionRunner nested = context.WithContext(output.AddValue(descriptor.Name, value, descriptor.Arguments));
                    // Plain descriptors render directly. So do nested descriptors whose value is
                    // null, using their full tag, since there is no object to descend into.
                    if (descriptor.ParentTag == null || value == null)
                    {
                        string tag = descriptor.Tag;
                        Handled result = RenderValue(templater, tag, value, replaceAll ?? HasNestedMarker(templater, tag));
                        if (result == Handled.NestedTags)
                        {
                            if (handledParents == null)
                            {
                                handledParents = new HashSet<string>();
                            }
                            // Marks tag + suffix, which equals the ParentTag of this member's
                            // nested descriptors, so they are skipped. Because plain descriptors
                            // are sorted first, the mark is set before those descriptors come up.
                            handledParents.Add(descriptor.Tag + NestedSuffix);
                        }
                        else if (result == Handled.WholeObject)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (handledParents == null)
                        {
                            handledParents = new HashSet<string>();
                        }
                        // Marks the parent before binding, so the other descriptors under it are
                        // skipped. The nested object is bound once for all of them, with its
                        // unmatched tags reported.
                        handledParents.Add(descriptor.ParentTag);
                        BindNested(descriptor.ParentTag, nested, tags, value, replaceAll, true);
                    }
                }
            }
            // RenderTag runs first for its effect on the prefix tag itself. Past the early return,
            // properties is non-empty, so the result is true.
            return RenderTag(prefix, templater, tags, data, replaceAll) != Handled.Nothing || properties.Length > 0;
        }

        /// <summary>
        /// Offers the value to each rule for T in order, skipping TemplateBinder instances so this
        /// binder's reflective path is not re-entered. The first rule that binds wins.
        /// </summary>
        static bool TryOtherRules<T>(BindingContext context, T value)
        {
            TemplateRuleSet ruleSet = context.Host;
            foreach (IRenderRule<T> rule in ruleSet.GetComponents<T>())
            {
                if (!(rule is TemplateBinder) && rule.Bind(context.Prefix, context.Context, value, context.ReplaceAll))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up the tag's metadata through the boolean overload and checks for one marker
        /// entry. The result is the default replaceAll for a tag.
        /// </summary>
        public static bool HasNestedMarker(ITemplater templater, string tag)
        {
            var metadata = templater.GetMetadata(tag, true);
            return metadata.Contains(GetStringResource(46348));
        }

        /// <summary>
        /// Returns Nothing when the tag has no metadata. Under the nested marker, and only when not
        /// replacing all, rendering goes occurrence by occurrence through RenderNested. Otherwise
        /// each pass starts from the original value and walks the metadata.
        /// </summary>
        internal Handled RenderValue(ITemplater templater, string tag, object value, bool replaceAll)
        {
            string[] metadata = templater.GetMetadata(tag, 0);
            if (metadata == null)
            {
                return Handled.Nothing;
            }
            if (!replaceAll && metadata.Length > 1 && metadata[metadata.Length - 2] == GetStringResource(18814))
            {
                return RenderNested(metadata, templater, tag, value);
            }
            while (true)
            {
                object current = value;
                string format = null;
                for (int p = 0; p < metadata.Length; p++)
                {
                    string item = metadata[p];
                    // Items with this prefix are kept as the format for ShouldRepeat and get no
                    // converter or handler pass.
                    if (item.StartsWith(GetStringResource(3568), StringComparison.Ordinal))
                    {
                        format = item;
                        continue;
                    }
                    // Items with '_' at index 0 and ':' at index 3, longer than four characters,
                    // are skipped here and in RenderNested.
                    if (item.Length > 4 && item[0] == '_' && item[3] == ':')
                    {
                        continue;
                    }
                    foreach (var converter in converters)
                    {
                        current = converter.ConvertValue(current, item);
                    }
                    bool delegated = false;
                    foreach (var handler in handlers)
                    {
                        // The first handler returning something other than Nothing decides the
                        // outcome. OtherHandlers stops the metadata walk and falls through to
                        // Replace. Any other result is returned at once, without replacing.
                        Handled handled = handler.Handle(current, item, tag, -1, templater);
                        if (handled != Handled.Nothing)
                        {
                            if (handled != Handled.OtherHandlers)
                            {
                                return handled;
                            }
                            delegated = true;
                            break;
                        }
                    }
                    if (delegated)
                    {
                        break;
                    }
                }
                // After replacing, the metadata is fetched again for the next occurrence.
                // replaceAll keeps replacing while occurrences remain; otherwise a new pass runs
                // only when ShouldRepeat accepts the next occurrence.
                bool replaced = templater.Replace(tag, current);
                metadata = templater.GetMetadata(tag, 0);
                if (!replaced || metadata == null)
                {
                    return Handled.ThisTag;
                }
                if (!replaceAll && !ShouldRepeat(format, metadata))
                {
                    return Handled.ThisTag;
                }
            }
        }

        /// <summary>
        /// Decides whether the next occurrence carries the same format as the one just replaced.
        /// For a single item: repeat if it equals the format; stop if a format existed and differs;
        /// with no format, repeat unless the item has the skipped '_' and ':' shape.
        /// </summary>
        static bool ShouldRepeat(string format, string[] metadata)
        {
            if (metadata.Length == 1)
            {
                string single = metadata[0];
                if (format == single)
                {
                    return true;
                }
                if (format != null)
                {
                    return false;
                }
                return single.Length <= 4 || single[0] != '_' || single[3] != ':';
            }
            string first = null;
            foreach (var item in metadata)
            {
                if (item.StartsWith(GetStringResource(3568), StringComparison.Ordinal))
                {
                    first = item;
                    break;
                }
            }
            // Both formats null counts as a match. A previous null with a formatted next stops.
            // Otherwise the next occurrence repeats if the previous format appears anywhere in its
            // metadata.
            if (format == first)
            {
                return true;
            }
            if (format == null)
            {
                return false;
            }
            return Contains(metadata, format);
        }

        /// <summary>
        /// Walks occurrences by index, converting from the original value each time. When a handler
        /// takes an item, result keeps the numerically larger Handled value, and the scan moves to
        /// the next occurrence whose metadata ends with the same last entry behind the marker. When
        /// none remains, result is returned.
        /// </summary>
        Handled RenderNested(string[] metadata, ITemplater templater, string tag, object value)
        {
            int index = 0;
            Handled result = Handled.ThisTag;
            string last = metadata[metadata.Length - 1];
            while (metadata != null)
            {
                Handled handled = Handled.Nothing;
                object current = value;
                for (int r = 0; r < metadata.Length; r++)
                {
                    string item = metadata[r];
                    if (item.Length > 4 && item[0] == '_' && item[3] == ':')
                    {
                        continue;
                    }
                    foreach (var converter in converters)
                    {
                        current = converter.ConvertValue(current, item);
                    }
                    foreach (var handler in handlers)
                    {
                        handled = handler.Handle(current, item, tag, index, templater);
                        if (handled != Handled.Nothing)
                        {
                            break;
                        }
                    }
                    if (handled == Handled.Nothing || handled == Handled.OtherHandlers)
                    {
                        continue;
                    }
                    if (handled > result)
                    {
                        result = handled;
                    }
                    metadata = templater.GetMetadata(tag, index);
                    while (metadata != null && !(metadata.Length > 1 && metadata[metadata.Length - 1] == last && metadata[metadata.Length - 2] == GetStringResource(18814)))
                    {
                        metadata = templater.GetMetadata(tag, ++index);
                    }
                    if (metadata == null)
                    {
                        return result;
                    }
                    // Setting r to the length of the next occurrence's metadata ends the scan of
                    // this occurrence after a handler has taken it; the next one is scanned from
                    // its first entry.
                    r = metadata.Length;
                }
                // No handler took this occurrence, so it is replaced with the converted value.
                // Replace returns the next index, or -1, which ends the loop.
                if (handled == Handled.Nothing || handled == Handled.OtherHandlers)
                {
                    index = templater.Replace(tag, index, current);
                    metadata = index == -1 ? null : templater.GetMetadata(tag, index);
                }
            }
            return result;
        }

        /// <summary>
        /// Ordinal string equality over the array.
        /// </summary>
        static bool Contains(string[] items, string value)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] == value)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This and the helpers below feed the constructor's GroupBy chain that builds
        /// excludedMembers.
        /// </summary>
        static string GetMemberName(MemberInfo member)
        {
            return member.Name;
        }

        static NamedTypeGroup<string, IEnumerable<Type>> ToGroup(IGrouping<string, MemberInfo> group)
        {
            return new NamedTypeGroup<string, IEnumerable<Type>>(group.Key, group.Select(GetDeclaringType));
        }

        static string GetGroupName(NamedTypeGroup<string, IEnumerable<Type>> group)
        {
            return group.name;
        }

        static Type[] GetGroupTypes(NamedTypeGroup<string, IEnumerable<Type>> group)
        {
            return group.types.ToArray();
        }

        static Type GetDeclaringType(MemberInfo member)
        {
            return member.DeclaringType;
        }

        /// <summary>
        /// Returns the string table entry for the id. These entries supply the marker and
        /// format-prefix comparisons above.
        /// </summary>
        internal static string GetStringResource(int id) => StringTable.jbq(id);

        /// <summary>
        /// Matched and Unmatched follow the tag set's enumeration order. Unmatched may be the
        /// shared empty list, so callers must not add to it. Members is null only for the empty
        /// lookup.
        /// </summary>
        public struct TagLookup
        {
            public readonly List<string> Matched;
            public readonly List<string> Unmatched;
            public readonly Dictionary<string, Type> Members;
            public TagLookup(List<string> matched, List<string> unmatched, Dictionary<string, Type> members)
            {
                Matched = matched;
                Unmatched = unmatched;
                Members = members;
            }
        }

        /// <summary>
        /// Carries BindNested's arguments into the compiled dispatch delegate, which takes only a
        /// context and a value.
        /// </summary>
        private struct BindingContext
        {
            public readonly TemplateRuleSet Host;
            public readonly string Prefix;
            public readonly ExpansionRunner Context;
            public readonly bool? ReplaceAll;
            public BindingContext(TemplateRuleSet host, string prefix, ExpansionRunner context, bool? replaceAll)
            {
                Host = host;
                Prefix = prefix;
                Context = context;
                ReplaceAll = replaceAll;
            }
        }

        public partial class TagDescriptor
        {
            public readonly string Tag;
            public readonly string Name;
            public readonly string[] Arguments;
            public readonly string ParentTag;
            /// <summary>
            /// The reflection members are cached for the last type seen and looked up again
            /// whenever a different type is passed.
            /// </summary>
            Type cachedType;
            PropertyInfo property;
            FieldInfo field;
            MethodInfo method;

            public TagDescriptor(string tag, string name, string[] arguments, string parentTag)
            {
                Tag = tag;
                Name = name;
                Arguments = arguments;
                ParentTag = parentTag;
            }

            /// <summary>
            /// A property wins over a field, and a field over a parameterless method; null when
            /// none exists. The one exception is a field declared on the type itself alongside an
            /// inherited property of the same name: then the field is read.
            /// </summary>
            public object GetValue(Type type, object instance)
            {
                if (type != cachedType)
                {
                    cachedType = type;
                    property = type.GetProperty(Name);
                    field = type.GetField(Name);
                    method = type.GetMethod(Name, Type.EmptyTypes);
                    if (property != null && field != null && field.DeclaringType == type && property.DeclaringType != type)
                    {
                        property = null;
                    }
                }
                if (property != null)
                {
                    return property.GetValue(instance, null);
                }
                if (field != null)
                {
                    return field.GetValue(instance);
                }
                return method != null ? method.Invoke(instance, null) : null;
            }
        }
    }
}
