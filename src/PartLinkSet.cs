/*
 * Tracks one link part of an OPC package. That part is an XML document whose root names a relation
 * id and a cell range on a target part, and whose child elements carry column names and field
 * expressions. Create loads the document. ScanElements then records names holding any of three
 * marker substrings in three parallel lists (raw attribute, current value, bracket-escaped form)
 * and keeps the FieldTemplates that mention them. UpdateLink renames a tracked name and pushes the
 * escaped change into those templates, while the range methods resize or move Relations and write
 * it back through UpdateReference. Each edit sets isDirty, and Flush commits pending templates and
 * saves the document only while it is set.
 */
using System.Linq;

namespace Templating
{
	internal sealed class PartLinkSet
	{
		private readonly RelationshipCache relationshipCache;

		public readonly System.IO.Packaging.PackagePart LinkPart;

		private readonly System.Xml.Linq.XDocument document;

		public readonly System.IO.Packaging.PackagePart TargetPart;

		public readonly bool IsAnchored;

		private readonly System.Threading.CancellationToken cancellationToken;

		public readonly string PartName;

		public readonly RangeReference Relations;

		public readonly string RelationId;

		/// <summary>
		/// attributes, values and escapedValues are parallel: index i in each refers to the same
		/// tracked name, so every add and removal touches all three together.
		/// </summary>
		private readonly System.Collections.Generic.List<System.Xml.Linq.XAttribute> attributes;

		private readonly System.Collections.Generic.List<string> values;

		private readonly System.Collections.Generic.List<string> escapedValues;

		/// <summary>
		/// Supplied by the caller and shared with FieldTemplate and PackageHelper calls; each
		/// helper here clears it before use and takes its text out with ToString.
		/// </summary>
		private readonly System.Text.StringBuilder builder;

		public readonly bool IsExternal;

		/// <summary>
		/// Templates kept by ScanElements; UpdateLink rewrites and commits them at once.
		/// </summary>
		private readonly System.Collections.Generic.List<FieldTemplate> templates;

		/// <summary>
		/// Templates queued by ApplyLink; UpdateLink only rewrites their tokens, and Flush commits
		/// them.
		/// </summary>
		private readonly System.Collections.Generic.List<FieldTemplate> pendingTemplates;

		/// <summary>
		/// Set when any scanned template names RelationId; CreateCopy uses it to decide whether the
		/// copy's fields need id remapping.
		/// </summary>
		private bool hasRelationTokens;

		/// <summary>
		/// Set by every edit; Flush saves only while it is true, and SaveParts clears it so a
		/// deleted part is not written.
		/// </summary>
		private bool isDirty;

		public static readonly System.Comparison<PartLinkSet> ByPosition;

		private static readonly char[] Delimiters;

		static PartLinkSet()
		{
			ByPosition = CompareByPosition;
			// Characters escaped in column names.
			Delimiters = StringTable.jbq(93002).ToCharArray();
		}

		public bool HasChangedLinks()
		{
			// True only when at least one marked name is tracked and ScanElements kept at least
			// one template.
			return this.attributes.Count > 0 && this.templates.Count > 0;
		}

		private PartLinkSet(RelationshipCache cache, string partName, System.IO.Packaging.PackagePart linkPart, System.Xml.Linq.XDocument linkDocument, System.IO.Packaging.PackagePart targetPart, System.Text.StringBuilder sharedBuilder, System.Threading.CancellationToken token)
		{
			StartupGuard.Prepare();
			this.attributes = new System.Collections.Generic.List<System.Xml.Linq.XAttribute>(0);
			this.values = new System.Collections.Generic.List<string>(0);
			this.escapedValues = new System.Collections.Generic.List<string>(0);
			this.templates = new System.Collections.Generic.List<FieldTemplate>(0);
			this.pendingTemplates = new System.Collections.Generic.List<FieldTemplate>(0);
			this.relationshipCache = cache;
			this.PartName = partName;
			this.LinkPart = linkPart;
			this.document = linkDocument;
			this.TargetPart = targetPart;
			this.builder = sharedBuilder;
			this.cancellationToken = token;
			// A missing relation-id or range attribute on the root throws NullReferenceException,
			// while the two flags fall back to defaults when absent.
			System.Xml.Linq.XElement root = linkDocument.Root;
			this.RelationId = root.Attribute(StringTable.jbq(4286)).Value;
			this.Relations = RangeReference.Parse(targetPart, root.Attribute(StringTable.jbq(4474)).Value);
			System.Xml.Linq.XAttribute anchored = root.Attribute(StringTable.jbq(11596));
			// IsAnchored needs the attribute present with one exact value; IsExternal defaults the
			// other way, true when the attribute is absent or holds anything but its marker value.
			this.IsAnchored = anchored != null && anchored.Value == StringTable.jbq(11618);
			System.Xml.Linq.XAttribute external = root.Attribute(StringTable.jbq(11642));
			this.IsExternal = external == null || external.Value != StringTable.jbq(11674);
		}

		public void ScanElements(System.Func<string, System.IO.Packaging.PackagePart> partLookup, System.Func<System.Uri, string> uriLookup, System.Func<string, bool> filter)
		{
			// Without the container element nothing is tracked and every list stays empty.
			System.Xml.Linq.XElement container = this.document.Root.Element(XmlNames.XmlName47);
			if (container == null)
			{
				return;
			}
			foreach (System.Xml.Linq.XElement current in container.Elements(XmlNames.XmlName48))
			{
				System.Xml.Linq.XAttribute attribute = current.Attribute(StringTable.jbq(4286));
				if (attribute == null)
				{
					continue;
				}
				string value = attribute.Value;
				// Only values holding one of the three marker substrings are tracked; the escaped
				// form is the text that field expressions contain.
				if (value.Contains(StringTable.jbq(0)) || value.Contains(StringTable.jbq(8)) || value.Contains(StringTable.jbq(16)))
				{
					this.attributes.Add(attribute);
					this.values.Add(value);
					this.escapedValues.Add(this.EscapeValue(value));
				}
				System.Xml.Linq.XElement field = current.Element(XmlNames.XmlName50);
				if (field != null)
				{
					FieldTemplate template = new FieldTemplate(field, field.Value, null, partLookup, uriLookup, this.TargetPart, filter, this.builder);
					this.hasRelationTokens = this.hasRelationTokens || template.HasNamedToken(this.RelationId);
					// A template is kept if it has targets, or if its expression mentions an
					// escaped name collected so far, including this element's; names from later
					// elements are not checked against it.
					if (template.HasTargets || this.escapedValues.Count > 0 && this.escapedValues.Any((string ec) => template.expression.Contains(ec)))
					{
						this.templates.Add(template);
					}
				}
			}
		}

		internal bool ApplyLink(FieldTemplate template)
		{
			// Templates that mention none of the tracked escaped names are left untouched.
			if (!this.escapedValues.Any((string ec) => template.expression.Contains(ec)))
			{
				return false;
			}
			// The template is pointed at RelationId now but committed only by Flush, after any
			// later UpdateLink has rewritten its tokens.
			template.SetOverrideValue(this.RelationId);
			this.pendingTemplates.Add(template);
			return true;
		}

		/// <summary>
		/// Wraps the value in brackets and puts an apostrophe before each Delimiters character.
		/// With D a delimiter, "xDy" finds position 1, appends "x", then "'D", then the tail "y",
		/// giving "[x'Dy]"; "ab" with no delimiter gives "[ab]", and an empty value gives "[]".
		/// </summary>
		private string EscapeValue(string value)
		{
			System.Text.StringBuilder stringBuilder = this.builder;
			stringBuilder.Length = 0;
			int position = value.IndexOfAny(PartLinkSet.Delimiters);
			int start = 0;
			stringBuilder.Append('[');
			if (position == -1)
			{
				stringBuilder.Append(value);
			}
			// Text after the last delimiter is appended once the loop ends.
			while (position != -1 && position < value.Length)
			{
				stringBuilder.Append(value, start, position - start);
				start = position + 1;
				stringBuilder.Append('\'');
				stringBuilder.Append(value[position]);
				position = value.IndexOfAny(PartLinkSet.Delimiters, start);
			}
			// start stays 0 only when no delimiter was found, and then the whole value was already
			// appended above.
			if (start > 0)
			{
				stringBuilder.Append(value, start, value.Length - start);
			}
			stringBuilder.Append(']');
			return stringBuilder.ToString();
		}

		public bool HasAttributes()
		{
			return this.attributes.Count > 0;
		}

		/// <summary>
		/// A substring test, not equality: true if any tracked value contains value, scanning from
		/// the last entry back.
		/// </summary>
		public bool MatchesAnyValue(string value)
		{
			if (this.attributes.Count == 0)
			{
				return false;
			}
			for (int i = this.values.Count - 1; i >= 0; i--)
			{
				if (this.values[i].Contains(value))
				{
					return true;
				}
			}
			return false;
		}

		public void UpdateLink(string oldName, string newName)
		{
			// Only the first tracked value containing oldName is changed; later values containing
			// it keep their text.
			int index = this.values.FindIndex((string it) => it.Contains(oldName));
			if (index == -1)
			{
				return;
			}
			System.Xml.Linq.XAttribute attribute = this.attributes[index];
			// exact records whether the whole name is replaced, which decides below whether the
			// brackets stay in the escaped search text.
			bool exact = attribute.Value == oldName;
			string updated = PackageHelper.ReplaceFirst(attribute.Value, oldName, newName, this.builder);
			if (updated.Length == 0)
			{
				// A rename that leaves the name empty is rejected before the XML is touched.
				throw new System.ArgumentException(StringTable.jbq(11680) + attribute.Value);
			}
			attribute.Value = updated;
			this.values[index] = updated;
			if (this.templates.Count > 0)
			{
				string escaped = this.escapedValues[index];
				string oldEscaped = this.EscapeValue(oldName);
				string newEscaped = this.EscapeValue(newName);
				// For a partial rename the brackets are stripped so the match lands inside the
				// escaped name. Renaming "x" to "z" in "xDy" turns "[x]" into "x" and "[z]" into
				// "z", so "[x'Dy]" becomes "[z'Dy]".
				if (!exact)
				{
					oldEscaped = oldEscaped.Substring(1, oldEscaped.Length - 2);
					newEscaped = newEscaped.Substring(1, newEscaped.Length - 2);
				}
				string replaced = PackageHelper.ReplaceFirst(escaped, oldEscaped, newEscaped, this.builder);
				this.escapedValues[index] = replaced;
				// Templates already changed are always passed to ReplaceTokens, the rest only if
				// they contain the old escaped name; each one where a replacement happened is
				// committed at once.
				foreach (FieldTemplate template in this.templates)
				{
					if (template.IsChanged() || template.expression.Contains(escaped))
					{
						if (template.ReplaceTokens(escaped, replaced, this.builder))
						{
							template.Commit(false);
						}
					}
				}
				// Pending templates get the same rewrite but stay uncommitted until Flush.
				foreach (FieldTemplate pending in this.pendingTemplates)
				{
					if (pending.IsChanged() || pending.expression.Contains(escaped))
					{
						pending.ReplaceTokens(escaped, replaced, this.builder);
					}
				}
			}
			// Once the new name holds none of the marker substrings it stops being tracked, and
			// all three lists drop the same index.
			if (!updated.Contains(StringTable.jbq(0)) && !updated.Contains(StringTable.jbq(8)) && !updated.Contains(StringTable.jbq(16)))
			{
				this.attributes.RemoveAt(index);
				this.values.RemoveAt(index);
				this.escapedValues.RemoveAt(index);
			}
			this.isDirty = true;
		}

		/// <summary>
		/// Serializes Relations once and writes that text to the root's range attribute and, when
		/// present, to the same attribute on one namespaced child element, keeping both in step.
		/// </summary>
		private void UpdateReference()
		{
			this.isDirty = true;
			System.Text.StringBuilder stringBuilder = this.builder;
			stringBuilder.Length = 0;
			this.Relations.AppendTo(stringBuilder);
			string reference = stringBuilder.ToString();
			this.document.Root.Attribute(StringTable.jbq(4474)).Value = reference;
			System.Xml.Linq.XElement element = this.document.Root.Element(System.Xml.Linq.XName.Get(StringTable.jbq(10706), StringTable.jbq(4318)));
			if (element == null)
			{
				return;
			}
			element.Attribute(StringTable.jbq(4474)).Value = reference;
		}

		public void Commit(int count)
		{
			// Counts below 2 leave the range and document untouched.
			if (count < 2)
			{
				return;
			}
			this.Relations.ExtendToLastRow(count);
			this.UpdateReference();
		}

		public bool AppendLinkElements(int index, int count, string[] names)
		{
			// A negative index is treated as 0. The range is resized and written back before the
			// container check, so it changes even when false is returned.
			if (index < 0)
			{
				index = 0;
			}
			this.Relations.ResizeBy(index, count);
			this.UpdateReference();
			System.Xml.Linq.XElement container = this.document.Root.Element(XmlNames.XmlName47);
			if (container == null)
			{
				return false;
			}
			this.isDirty = true;
			// New elements get placeholder attribute values that the renumbering loop below
			// overwrites.
			for (int i = 0; i < count; i++)
			{
				container.Add(new System.Xml.Linq.XElement(XmlNames.XmlName48, new object[]
				{
					new System.Xml.Linq.XAttribute(StringTable.jbq(1514), StringTable.jbq(1514)),
					new System.Xml.Linq.XAttribute(StringTable.jbq(4286), StringTable.jbq(4286))
				}));
			}
			// Every child of the container is renumbered from 1 and renamed from names in document
			// order, so names needs an entry for each child after the append or indexing throws.
			System.Collections.Generic.List<System.Xml.Linq.XElement> elements = container.Elements().ToList();
			for (int i = 0; i < elements.Count; i++)
			{
				System.Xml.Linq.XElement element = elements[i];
				element.SetAttributeValue(StringTable.jbq(1514), i + 1);
				string name = names[i];
				element.SetAttributeValue(StringTable.jbq(4286), name);
				// Marked names are appended to the tracked lists alongside any entries already
				// recorded.
				if (name.Contains(StringTable.jbq(0)) || name.Contains(StringTable.jbq(8)) || name.Contains(StringTable.jbq(16)))
				{
					this.attributes.Add(element.Attribute(StringTable.jbq(4286)));
					this.values.Add(name);
					this.escapedValues.Add(this.EscapeValue(name));
				}
			}
			// A container attribute is set from the resized range's ColumnSpan.
			container.SetAttributeValue(StringTable.jbq(4460), this.Relations.ColumnSpan());
			return true;
		}

		public void ApplyIndex(int count)
		{
			// Unlike Commit, a count of 1 already extends the range downward.
			if (count < 1)
			{
				return;
			}
			this.Relations.ExtendDown(count);
			this.UpdateReference();
		}

		public void ApplyOffset(int offset)
		{
			// Zero or negative offsets are ignored, so the range only moves by positive amounts.
			if (offset < 1)
			{
				return;
			}
			this.Relations.MoveBy(offset);
			this.UpdateReference();
		}

		public bool MatchesRelation(System.IO.Packaging.PackagePart part, RangeReference.CellPart cell)
		{
			// Parts are compared with reference equality, so only the same PackagePart instance
			// matches.
			return this.TargetPart == part && this.Relations.ContainsCell(cell);
		}

		public bool MatchesTarget(RangeReference range)
		{
			return this.TargetPart == range.SheetPart && this.Relations.OverlapsRows(range);
		}

		public bool IsSameRelation(RangeReference range)
		{
			return this.TargetPart == range.SheetPart && this.Relations.CoversColumns(range);
		}

		public PartLinkSet CreateCopy(NameRegistry names, int count, System.Func<string, System.IO.Packaging.PackagePart> partLookup, System.Func<System.Uri, string> uriLookup, System.Func<string, bool> filter)
		{
			// Flushing first matters because CreatePartCopy reloads the source XML from the
			// package, not from this in-memory document.
			this.Flush();
			string text = StringTable.jbq(11822) + System.Guid.NewGuid().ToString().Replace(StringTable.jbq(11828), "");
			PartLinkSet.RelinkResult result = PartLinkSet.CreatePartCopy(this.TargetPart, this.LinkPart, names, this.relationshipCache, text);
			// The copy's PartName is the generated relationship id, while its RelationId is read
			// from the root attribute CreatePartCopy just set to the reserved name.
			PartLinkSet copy = new PartLinkSet(this.relationshipCache, text, result.Part, result.Document, this.TargetPart, this.builder, this.cancellationToken);
			copy.isDirty = true;
			// The copy is marked dirty so its next Flush saves it; ScanElements is not run on it
			// here, so its tracked lists start empty.
			copy.Relations.ExtendDown(count);
			copy.UpdateReference();
			copy.hasRelationTokens = this.hasRelationTokens;
			// Field text is remapped only when the source mentioned its own RelationId, rewriting
			// it to the copy's id; the part map sends TargetPart to itself because both sets share
			// it.
			if (this.hasRelationTokens)
			{
				System.Collections.Generic.Dictionary<System.IO.Packaging.PackagePart, System.IO.Packaging.PackagePart> partMap = new System.Collections.Generic.Dictionary<System.IO.Packaging.PackagePart, System.IO.Packaging.PackagePart>(1);
				partMap[this.TargetPart] = copy.TargetPart;
				System.Collections.Generic.Dictionary<string, string> idMap = new System.Collections.Generic.Dictionary<string, string>(1);
				idMap[this.RelationId] = copy.RelationId;
				PartLinkSet.RewriteDescendants(copy.document, copy.TargetPart, partMap, idMap, idMap, partLookup, uriLookup, filter, this.builder);
			}
			return copy;
		}

		/// <summary>
		/// Creates a uniquely named part in the target's package, registers a relationship from
		/// targetPart to it under relationId, and loads the source document into memory; nothing is
		/// written to the new part here.
		/// </summary>
		public static PartLinkSet.RelinkResult CreatePartCopy(System.IO.Packaging.PackagePart targetPart, System.IO.Packaging.PackagePart sourcePart, NameRegistry names, RelationshipCache cache, string relationId)
		{
			System.IO.Packaging.PackagePart part = PackageHelper.CreateUniquePart(targetPart.Package, StringTable.jbq(11834), StringTable.jbq(530), StringTable.jbq(11858), StringTable.jbq(12000), System.IO.Packaging.CompressionOption.Normal);
			cache.AddRelationship(targetPart, part.Uri.OriginalString, StringTable.jbq(12012), System.IO.Packaging.TargetMode.Internal, relationId);
			System.Xml.Linq.XDocument xDocument = PackageHelper.LoadDocument(targetPart.Package.GetPart(sourcePart.Uri));
			// A name is reserved from the registry and written into the root's index and two name
			// attributes; Id returns the value that attribute held before.
			NameRegistry.ReservedName reserved = names.ReserveUniqueName();
			string value = xDocument.Root.Attribute(StringTable.jbq(4286)).Value;
			xDocument.Root.Attribute(StringTable.jbq(1514)).Value = reserved.Index.ToString();
			xDocument.Root.Attribute(StringTable.jbq(4286)).Value = reserved.Name;
			xDocument.Root.Attribute(StringTable.jbq(12162)).Value = reserved.Name;
			return new PartLinkSet.RelinkResult
			{
				Id = value,
				NewName = reserved.Name,
				Part = part,
				Document = xDocument
			};
		}

		/// <summary>
		/// Re-renders the text of two kinds of field elements anywhere in the document, each
		/// through a fresh FieldTemplate and RenderWithMappings with the given part and value maps.
		/// </summary>
		public static void RewriteDescendants(System.Xml.Linq.XDocument document, System.IO.Packaging.PackagePart part, System.Collections.Generic.Dictionary<System.IO.Packaging.PackagePart, System.IO.Packaging.PackagePart> parts, System.Collections.Generic.Dictionary<string, string> values, System.Collections.Generic.Dictionary<string, string> defaults, System.Func<string, System.IO.Packaging.PackagePart> partLookup, System.Func<System.Uri, string> uriLookup, System.Func<string, bool> filter, System.Text.StringBuilder builder)
		{
			foreach (System.Xml.Linq.XElement current in document.Descendants(XmlNames.XmlName49))
			{
				FieldTemplate field = new FieldTemplate(current, current.Value, null, partLookup, uriLookup, part, filter, builder);
				current.Value = field.RenderWithMappings(parts, values, defaults);
			}
			foreach (System.Xml.Linq.XElement current in document.Descendants(XmlNames.XmlName50))
			{
				FieldTemplate field = new FieldTemplate(current, current.Value, null, partLookup, uriLookup, part, filter, builder);
				current.Value = field.RenderWithMappings(parts, values, defaults);
			}
		}

		public void SaveParts()
		{
			// Removes the target's relationship named PartName and deletes LinkPart, then clears
			// isDirty so a later Flush writes nothing.
			this.relationshipCache.RemoveRelationship(this.TargetPart, this.PartName);
			this.TargetPart.Package.DeletePart(this.LinkPart.Uri);
			this.isDirty = false;
		}

		/// <summary>
		/// Orders sets by the first row of their ranges, from top to bottom.
		/// </summary>
		private static int CompareByPosition(PartLinkSet a, PartLinkSet c)
		{
			return a.Relations.GetFirstRow() - c.Relations.GetFirstRow();
		}

		public static PartLinkSet Create(RelationshipCache cache, RelationshipCache.Relationship relationship, System.IO.Packaging.PackagePart linkPart, System.IO.Packaging.PackagePart targetPart, System.Text.StringBuilder sharedBuilder, System.Threading.CancellationToken token)
		{
			// The relationship id becomes PartName, which SaveParts later uses to remove that
			// relationship.
			return new PartLinkSet(cache, relationship.Id, linkPart, PackageHelper.LoadDocument(linkPart), targetPart, sharedBuilder, token);
		}

		public void Flush()
		{
			// Changed pending templates are committed before the document is saved to LinkPart
			// under the cancellation token; isDirty is cleared whether or not anything was
			// written.
			if (this.isDirty)
			{
				foreach (FieldTemplate pending in this.pendingTemplates)
				{
					if (pending.IsChanged())
					{
						pending.Commit(false);
					}
				}
				PackageHelper.SaveDocument(this.LinkPart, this.document, this.cancellationToken);
			}
			this.isDirty = false;
		}

		/// <summary>
		/// Carries CreatePartCopy's output: the new part and its in-memory document, the reserved
		/// name, and the root attribute value it replaced.
		/// </summary>
		public struct RelinkResult
		{
			public string Id;

			public string NewName;

			public System.IO.Packaging.PackagePart Part;

			public System.Xml.Linq.XDocument Document;
		}
	}
}
