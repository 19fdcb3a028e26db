/*
 * Holds the small helper classes that TemplateRenderer uses to carry state into delegates, plus
 * one tag handler and the parsed tag type. Each helper's fields are filled in by the caller first,
 * and then one of its instance methods is passed as a predicate, projection or assignment
 * callback. The filters compare document parts, package parts and range references.
 * NestedTagRemovalHandler decides whether a tag's metadata and value call for a resize through the
 * templater. TemplateTag stores one parsed tag and builds the regular expressions used to find
 * tags.
 */
#pragma warning disable 1591

namespace Templating
{
    using ELVIVEX.Templater;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO.Packaging;
    using System.Linq;
    using System.Text.RegularExpressions;
    
    internal sealed partial class TemplateRenderer : ELVIVEX.Templater.ITemplater
    {
        
        private sealed partial class ContextHolder
        {
            /// <summary>
            /// Writes the value over the placeholder named by Tag.Value inside Element. Element and
            /// Tag must both be set before this runs, or the call throws NullReferenceException.
            /// </summary>
            public void Assign(object v)
            {
                Element.ReplacePlaceholder(Tag.Value, v);
            }
        }
        
        /// <summary>
        /// Callback state for text targets: Assign routes the value through SetText on the shape
        /// node, keyed by the tag's value.
        /// </summary>
        private sealed class AttributeState
        {
            
            public PartRewriter.ShapeNode Element;
            
            public TemplateTag Tag;
            
            /// <summary>
            /// Element and Tag must be assigned before Assign is called, because both are
            /// dereferenced with no null check.
            /// </summary>
            public void Assign(object v)
            {
                Element.SetText(Tag.Value, v);
            }
        }
        
        /// <summary>
        /// Same shape as AttributeState, but the value goes through SetAttribute on the node
        /// instead of SetText.
        /// </summary>
        private sealed class AttributeSetter
        {
            
            public PartRewriter.ShapeNode Element;
            
            public TemplateTag Tag;
            
            public void Assign(object v)
            {
                Element.SetAttribute(Tag.Value, v);
            }
        }
        
        private sealed class ArrayRankMatcher
        {
            
            public int Rank;
            
            public int Length;
            
            /// <summary>
            /// Returns true when the array does not fit the stored shape: it is null, its rank
            /// differs, or its total element count differs. For example, with Rank 2 and Length 6,
            /// a 2x3 array gives false and a 3x3 array gives true.
            /// </summary>
            public bool Matches(System.Array it)
            {
                return it == null
                    || it.Rank != Rank
                    || it.Length != Length;
            }
        }
        
        private sealed class PartInfo
        {
            
            public DocumentPartWriter Source;
            
            public System.IO.Packaging.PackagePart ResolvePart(string a)
            {
                return Source.Package;
            }
        }
        
        private sealed class RelationshipFilter
        {
            
            public System.Collections.Generic.List<DocumentPartWriter> Parts;
            
            public System.Collections.Generic.List<PartBuilder.SegmentEntry> Keys;
            
            public RangeReference Target;
            
            /// <summary>
            /// Keeps a writer when it has no table, or when Target does not come before that
            /// table's Relations range. Table() is called twice, so it should return the same
            /// object each time.
            /// </summary>
            public bool Matches(DocumentPartWriter it)
            {
                return it.Table() == null
                    || !Target.IsBefore(it.Table().Relations);
            }
            /// <summary>
            /// Filters the writer's tables with IsCountMatch and then projects each surviving
            /// fragment to its Target range. Because it uses lazy LINQ, Parts is read only when the
            /// result is enumerated.
            /// </summary>
            public System.Collections.Generic.IEnumerable<RangeReference> SelectTargets(DocumentPartWriter f)
            {
                System.Collections.Generic.IEnumerable<XmlFragment> a = System.Linq.Enumerable.Where<XmlFragment>(f.TableNode.Tables, new System.Func<XmlFragment, bool>(IsCountMatch));
                return System.Linq.Enumerable.Select<XmlFragment, RangeReference>(a, new System.Func<XmlFragment, RangeReference>(GetTarget));
            }
            /// <summary>
            /// Builds one ItemMatcher bound to this dependency and requires every entry in Keys to
            /// be present in its paired range. TrueForAll returns true for an empty Keys list.
            /// </summary>
            public bool AllKeysMatch(CellDependency<DocumentPartWriter, RangeReference> a)
            {
                TemplateRenderer.RelationshipFilter.ItemMatcher c = new TemplateRenderer.RelationshipFilter.ItemMatcher();
                c.Parent = this;
                c.Dependency = a;
                return Keys.TrueForAll(new System.Predicate<PartBuilder.SegmentEntry>(c.ContainsKey));
            }
            /// <summary>
            /// Linked fragments never match. Any other fragment matches only when the number of
            /// keys it has seen equals the number of parts. For example, three seen keys against
            /// three parts gives true.
            /// </summary>
            public bool IsCountMatch(XmlFragment it)
            {
                if (it.IsLinked)
                {
                    return false;
                }
                return (it.SeenKeys.Count == Parts.Count);
            }
            
            private static RangeReference GetTarget(XmlFragment it)
            {
                return it.Target;
            }

            /// <summary>
            /// Carries the dependency for ContainsKey, so that one predicate instance can be reused
            /// across the whole Keys list.
            /// </summary>
            internal sealed class ItemMatcher
            {
                
                public TemplateRenderer.RelationshipFilter Parent;
                
                public CellDependency<DocumentPartWriter, RangeReference> Dependency;
                
                public bool ContainsKey(PartBuilder.SegmentEntry a)
                {
                    return Dependency.paired.ContainsRecord(a);
                }
            }
        }
        
        private sealed class LayoutContext
        {
            
            /// <summary>
            /// Inclusive lower bound for IsInRange and IsOutOfRange.
            /// </summary>
            public int MinIndex;
            
            public int MaxIndex;
            
            public TemplateRenderer Renderer;
            
            public System.Collections.Generic.HashSet<System.IO.Packaging.PackagePart> PartSet;
            
            /// <summary>
            /// ContainsPart and IsTracked apply the same membership test on the entry's package
            /// part. The int value of the pair is ignored.
            /// </summary>
            public bool ContainsPart(System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> it)
            {
                return PartSet.Contains(it.Key);
            }
            public bool IsTracked(System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> it)
            {
                return PartSet.Contains(it.Key);
            }
            /// <summary>
            /// Inclusive range test on the entry's int value. With MinIndex 2 and MaxIndex 4,
            /// values 2, 3 and 4 pass and 5 fails.
            /// </summary>
            public bool IsInRange(System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> kv)
            {
                return (((kv.Value >= MinIndex) 
                            && !(kv.Value > MaxIndex)));
            }
            /// <summary>
            /// The exact complement of IsInRange for the same bounds. With MinIndex 2 and MaxIndex
            /// 4, the value 1 or 5 returns true.
            /// </summary>
            public bool IsOutOfRange(System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> kv)
            {
                return (((kv.Value < MinIndex) 
                            || (kv.Value > MaxIndex)));
            }
        }
        
        private sealed class PartEntryMatcher
        {
            
            public System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> Entry;
            
            /// <summary>
            /// PackagePart does not overload ==, so this compares references. Two part objects with
            /// the same URI but different instances do not match.
            /// </summary>
            public bool MatchesEntry(PartDocument it)
            {
                return it.Part == Entry.Key;
            }
        }
        
        private sealed class PartEntryFilter
        {
            
            public System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> Entry;
            
            public bool MatchesEntry(PartDocument it)
            {
                return it.Part == Entry.Key;
            }
        }
        
        private sealed class RangeBounds
        {
            
            public int MinValue;
            
            public int MaxValue;
            
            /// <summary>
            /// Delegates the bounds check to the writer's TryGetSpan, using the stored minimum and
            /// maximum.
            /// </summary>
            public bool IsInRange(DocumentPartWriter it)
            {
                return it.TryGetSpan(MinValue, MaxValue);
            }
        }
        
        private sealed class ChainedRelationFilter
        {
            
            public RangeReference Source;
            
            public RangeReference Target;
            
            public System.Collections.Generic.IEnumerable<XmlFragment> SelectRelations(DocumentPartWriter f)
            {
                return System.Linq.Enumerable.Where<XmlFragment>(f.TableNode.Tables, new System.Func<XmlFragment, bool>(MatchesChain));
            }
            /// <summary>
            /// The order of the tests matters. A fragment whose Target is the very same object as
            /// Target is accepted at once, even if its range equals Source. Otherwise a range equal
            /// to Source is rejected, and any other range is accepted only if it lies before
            /// Source.
            /// </summary>
            public bool MatchesChain(XmlFragment it)
            {
                if (object.ReferenceEquals(it.Target, Target))
                {
                    return true;
                }
                if (it.Target.IsSameRange(Source))
                {
                    return false;
                }
                return it.Target.IsBefore(Source);
            }
        }
        
        private sealed class OwnerRelationFilter
        {
            
            public PartLinkSet Target;
            
            /// <summary>
            /// Requires all three to hold on the paired fragment's range: it is after the owner's
            /// Relations, it is not before them, and the owner's Relations are not before it.
            /// </summary>
            public bool IsOwnedBy(CellDependency<DocumentPartWriter, XmlFragment> a)
            {
                return (((a.paired.Target.IsAfter(Target.Relations) 
                            && !a.paired.Target.IsBefore(Target.Relations)) 
                            && !Target.Relations.IsBefore(a.paired.Target)));
            }
            public System.Collections.Generic.IEnumerable<XmlFragment> SelectRelations(DocumentPartWriter f)
            {
                return System.Linq.Enumerable.Where<XmlFragment>(f.TableNode.Tables, new System.Func<XmlFragment, bool>(MatchesOwner));
            }
            /// <summary>
            /// Accepts fragments whose range lies before the owner's Relations, and excludes a
            /// range identical to Relations.
            /// </summary>
            public bool MatchesOwner(XmlFragment it)
            {
                return (!it.Target.IsSameRange(Target.Relations) 
                            && it.Target.IsBefore(Target.Relations));
            }
        }
        
        private sealed class PackagePartMatcher
        {
            
            public System.IO.Packaging.PackagePart Part;
            
            public bool MatchesPart(DocumentPartWriter it)
            {
                return it.Package == Part;
            }
            /// <summary>
            /// Matches a pair whose part field is the same instance as Part. MatchesPart applies
            /// the same reference test to a writer's Package.
            /// </summary>
            public bool MatchesPartPair(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> it)
            {
                return it.part == Part;
            }
        }
        
        private sealed class PartOwnerMatcher
        {
            
            public System.IO.Packaging.PackagePart Part;
            
            public bool MatchesPart(DocumentPartWriter it)
            {
                return it.Package == Part;
            }
            public bool MatchesPartPair(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> it)
            {
                return it.part == Part;
            }
        }
        
        private sealed class PartBinding
        {
            
            public TemplateRenderer.PartOwnerMatcher Owner;
            
            public RangeReference Target;
            
            /// <summary>
            /// A writer without a table counts as unmatched straight away. Otherwise it is
            /// unmatched when Target does not precede the table's Relations.
            /// </summary>
            public bool IsUnmatched(DocumentPartWriter it)
            {
                if (it.Table() == null)
                {
                    return true;
                }
                return !Target.IsBefore(it.Table().Relations);
            }
        }
        
        private sealed class OwnerPairScope
        {
            
            public TemplateRenderer.PartBinding Source;
            
            public TemplateRenderer.PartOwnerMatcher Owner;
            
            public PartLinkSet Target;
            
            /// <summary>
            /// Uses reference identity, so an equal but distinct PartLinkSet does not match.
            /// </summary>
            public bool MatchesTable(DocumentPartWriter it)
            {
                return object.ReferenceEquals(it.Table(), Target);
            }
        }
        
        private sealed class ItemPartMatcher
        {
            
            public TemplateRenderer.PartBinding Source;
            
            public TemplateRenderer.PartOwnerMatcher Owner;
            
            public XmlFragment Item;
            
            /// <summary>
            /// True when the fragment's target range contains the cell carried by the pair. The
            /// package part in the pair is not consulted.
            /// </summary>
            public bool MatchesCell(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> c)
            {
                return Item.Target.ContainsRecord(c.cell);
            }
        }
        
        private sealed class GroupState
        {
            
            public RangeReference Target;
            
            /// <summary>
            /// The null check on TableNode.Part runs first, so writers with no part count as not
            /// linked instead of throwing. TableNode itself is assumed non-null here.
            /// </summary>
            public bool IsNotLinked(DocumentPartWriter it)
            {
                return ((it.TableNode.Part == null) 
                            || !Target.IsBefore(it.TableNode.Part.Relations));
            }
        }
        
        private sealed class OccurrenceSearch
        {
            
            public TemplateRenderer.GroupState Source;
            
            public XmlFragment Item;
            
            public bool MatchesCell(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> c)
            {
                return Item.Target.ContainsRecord(c.cell);
            }
        }
        
        private sealed class ElementFilter
        {
            
            public System.Collections.Generic.HashSet<PartBuilder.SegmentEntry> Members;
            
            public bool IsMember(DocumentPartWriter t)
            {
                // A writer with no table node is never a member, even if Members happens to
                // contain null.
                return ((t.TableNode != null) 
                            && Members.Contains(t.TableNode));
            }
        }
        
        private sealed class PartKeyFilter
        {
            
            public System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> Entry;
            
            public bool MatchesEntry(PartDocument it)
            {
                return it.Part == Entry.Key;
            }
        }
    }
    
    internal sealed class NestedTagRemovalHandler : HandlerContract
    {
        
        /// <summary>
        /// Acts only on calls for a whole value, which arrive with position -1; per-item positions
        /// are ignored. The metadata must begin with the table prefix, compared case-insensitively.
        /// </summary>
        public ELVIVEX.Templater.Handled Handle(object value, string metadata, string tag, int position, ELVIVEX.Templater.ITemplater templater)
        {
            if (position != -1)
            {
                return ELVIVEX.Templater.Handled.Nothing;
            }
            if (!metadata.StartsWith(StringTable.jbq(47310), System.StringComparison.OrdinalIgnoreCase))
            {
                return ELVIVEX.Templater.Handled.Nothing;
            }
            System.Collections.IEnumerable a = (value as System.Collections.IEnumerable);
            // The handler goes on only for null, DBNull, an IEnumerable with no items (a string is
            // one), or the boolean true. Any other value, including false or a non-empty list,
            // returns Nothing.
            if (value != null && value != System.DBNull.Value)
            {
                bool emptyCollection = a != null && !System.Linq.Enumerable.Any<object>(System.Linq.Enumerable.Cast<object>(a));
                if (!emptyCollection)
                {
                    if (!(value is bool) || !(bool)value)
                    {
                        return ELVIVEX.Templater.Handled.Nothing;
                    }
                }
            }
            // Takes the text after the prefix and drops the final character. For example, with a
            // 5-character prefix and a 12-character metadata string, the result is characters 5
            // through 10. Metadata no longer than the prefix makes Substring throw.
            string h = metadata.Substring(StringTable.jbq(47310).Length, metadata.Length - StringTable.jbq(47310).Length - 1);
            // Only a true result from Resize turns into NestedTags. A false result leaves the tag
            // unhandled.
            if (templater.Resize(new string[] {
                        tag,
                        h}, 0))
            {
                return ELVIVEX.Templater.Handled.NestedTags;
            }
            return ELVIVEX.Templater.Handled.Nothing;
        }
    }
    
    /// <summary>
    /// An immutable record of one parsed tag. All instance fields are readonly and are set only by
    /// the constructor, which takes its arguments as given and does no checks. The Arguments array
    /// is stored by reference.
    /// </summary>
    internal sealed class TemplateTag
    {
        
        public readonly string Name;

        internal static readonly System.Text.RegularExpressions.Regex CompiledPattern;

        public readonly char Delimiter;
        public readonly int Position;
        public readonly string Value;
        public readonly string Extra;
        public readonly string[] Arguments;
        public static readonly string DefaultPattern;
        /// <summary>
        /// Both static patterns come from the string table before first use. CompiledPattern is
        /// built once with RegexOptions.Compiled and shared by all callers.
        /// </summary>
        static TemplateTag()
        {
            DefaultPattern = StringTable.jbq(47650);
            CompiledPattern = new System.Text.RegularExpressions.Regex(StringTable.jbq(47510), System.Text.RegularExpressions.RegexOptions.Compiled);
        }
        public TemplateTag(string name, char delimiter, int position, string value, string extra, string[] arguments)
        {
            this.Name = name;
            this.Delimiter = delimiter;
            this.Position = position;
            this.Value = value;
            this.Extra = extra;
            this.Arguments = arguments;
        }
        
        /// <summary>
        /// Puts the three caller fragments into format slots 0 to 2 and four fixed table fragments
        /// into slots 3 to 6. Each call compiles a new Regex. Singleline makes '.' match newlines,
        /// and CultureInvariant keeps case handling independent of the current culture.
        /// </summary>
        public static System.Text.RegularExpressions.Regex BuildPattern(string left, string middle, string right)
        {
            return new System.Text.RegularExpressions.Regex(string.Format(StringTable.jbq(47338), new object[] {
                            left,
                            middle,
                            right,
                            StringTable.jbq(47510),
                            StringTable.jbq(47530),
                            StringTable.jbq(47570),
                            StringTable.jbq(47610)}), ((System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline) 
                            | System.Text.RegularExpressions.RegexOptions.CultureInvariant));
        }
    }
}

#pragma warning restore 1591
