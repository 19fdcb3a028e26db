/*
 * Keeps an in-memory, editable view of each package part's relationships file, loaded on first use
 * and written back only when asked. Every public operation goes through Load, which builds one
 * RelationshipFile per part and reuses it afterwards, so all edits to a part land on the same XML
 * document and Relationship list. Edits mark the file dirty. SaveAll then writes each dirty file
 * that has a backing part, passing the shared cancellation token. The nested Relationship objects
 * wrap live XML elements, so changes made through RelationshipFile reach the saved document.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Threading;
using System.Xml.Linq;
namespace Templating
{
	internal sealed partial class RelationshipCache
	{
		/// <summary>
		/// One entry per part seen so far; entries persist until ForgetPart or an overwrite by
		/// CopyRelationships.
		/// </summary>
		private readonly Dictionary<PackagePart, RelationshipCache.RelationshipFile> _partCache;
		public readonly CancellationToken CancelSignal;

		public RelationshipCache(CancellationToken cancelSignal)
		{
			this._partCache = new Dictionary<PackagePart, RelationshipCache.RelationshipFile>();
			this.CancelSignal = cancelSignal;
		}

		/// <summary>
		/// Never returns null: a part with no relationships file still gets an empty, cached
		/// RelationshipFile.
		/// </summary>
		private RelationshipCache.RelationshipFile Load(PackagePart part)
		{
			RelationshipCache.RelationshipFile result;
			if (!this._partCache.TryGetValue(part, out result))
			{
				result = new RelationshipCache.RelationshipFile(part);
				this._partCache[part] = result;
			}
			return result;
		}

		/// <summary>
		/// FindAll returns a new list, so callers may change it without touching the cache;
		/// GetRelationships below returns the live list instead.
		/// </summary>
		internal IEnumerable<RelationshipCache.Relationship> GetRelationshipsByType(PackagePart part, string type)
		{
			return this.Load(part).GetRelationships().FindAll((RelationshipCache.Relationship it) => it.Type == type);
		}

		internal void SetRelationshipTarget(PackagePart part, string relationshipId, string newTarget)
		{
			this.Load(part).SetTarget(relationshipId, newTarget);
		}

		internal void RemoveRelationship(PackagePart part, string relationshipId)
		{
			this.Load(part).Remove(relationshipId);
		}

		/// <summary>
		/// Drops the cached file, so any unsaved edits to it are no longer written by SaveAll.
		/// </summary>
		internal void ForgetPart(PackagePart part)
		{
			this._partCache.Remove(part);
		}

		internal RelationshipCache.Relationship FindRelationship(PackagePart part, string relationshipId)
		{
			return this.Load(part).GetRelationships().Find((RelationshipCache.Relationship it) => it.Id == relationshipId);
		}

		internal IEnumerable<RelationshipCache.Relationship> GetRelationships(PackagePart part)
		{
			return this.Load(part).GetRelationships();
		}

		internal RelationshipCache.Relationship Clone(PackagePart part, RelationshipCache.Relationship rel, string newId)
		{
			return this.Load(part).CloneRelationship(rel, newId);
		}

		/// <summary>
		/// Gives the new part a copy of the old part's relationships, replacing any cached entry
		/// for newPart. If the old part has no relationships document, nothing is cached and
		/// newPart loads normally later.
		/// </summary>
		internal void CopyRelationships(PackagePart oldPart, PackagePart newPart)
		{
			RelationshipCache.RelationshipFile source = this.Load(oldPart);
			if (source != null && source.Document != null)
			{
				this._partCache[newPart] = new RelationshipCache.RelationshipFile(newPart, source.Document);
			}
		}

		internal string AddRelationship(PackagePart part, string target, string type, TargetMode targetMode = TargetMode.Internal, string id = null)
		{
			return this.Load(part).AddRelationship(target, type, targetMode, id);
		}

		/// <summary>
		/// Files that are clean or have no backing part are skipped inside Save.
		/// </summary>
		internal void SaveAll()
		{
			using (Dictionary<PackagePart, RelationshipCache.RelationshipFile>.ValueCollection.Enumerator enumerator = this._partCache.Values.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					RelationshipCache.RelationshipFile current = enumerator.Current;
					current.Save(this.CancelSignal);
				}
			}
		}

		private sealed partial class RelationshipFile
		{
			private readonly HashSet<string> _existingIds;
			private readonly Package _original;
			private readonly Uri _uri;
			/// <summary>
			/// Set by every edit and by copying; cleared only after a successful Save.
			/// </summary>
			internal bool IsDirty;
			/// <summary>
			/// The same list instance is handed out by GetRelationships, so it reflects later adds
			/// and removals.
			/// </summary>
			private List<RelationshipCache.Relationship> _rels;
			private PackagePart _part;
			internal XDocument Document;

			/// <summary>
			/// Reads the part's relationships part if it exists. With a source document (a copied
			/// part) the relationships part is made now and the copy is saved on the next SaveAll.
			/// </summary>
			internal RelationshipFile(PackagePart part, XDocument source = null)
			{
				this._original = part.Package;
				this._uri = GetUri(part);
				this._existingIds = new HashSet<string>();
				this._rels = new List<RelationshipCache.Relationship>();
				if (this._original.PartExists(this._uri))
				{
					this._part = this._original.GetPart(this._uri);
					// With a source, the existing file is not read, because its content is
					// replaced by the copy below.
					this.Document = source == null ? PackageHelper.LoadDocument(this._part) : null;
				}
				if (source != null)
				{
					// Reuses the existing relationships part if there is one, otherwise creates it
					// so the copy has somewhere to be saved.
					this._part = this._part ?? this._original.CreatePart(this._uri, StringTable.GetString(20888));
					this.Document = new XDocument(source);
					this.IsDirty = true;
				}
				// No relationships part and no source: the file stays empty until AddRelationship
				// creates one.
				if (this.Document == null)
				{
					return;
				}
				foreach (XElement element in this.Document.Root.Elements())
				{
					RelationshipCache.Relationship rel = new RelationshipCache.Relationship(element);
					this._rels.Add(rel);
					this._existingIds.Add(rel.Id);
				}
			}

			/// <summary>
			/// Builds the conventional relationships path next to the part, e.g.
			/// "/word/document.xml" gives "/word/_rels/document.xml.rels".
			/// </summary>
			private static Uri GetUri(PackagePart part)
			{
				string originalString = part.Uri.OriginalString;
				int slash = originalString.LastIndexOf('/');
				string fileName = originalString.Substring(slash + 1);
				return new Uri(originalString.Substring(0, slash + 1) + "_rels/" + fileName + ".rels", UriKind.Relative);
			}

			public void Save(CancellationToken cancellationToken)
			{
				if (this._part == null)
				{
					return;
				}
				if (!this.IsDirty)
				{
					return;
				}
				PackageHelper.SaveDocument(this._part, this.Document, cancellationToken);
				this.IsDirty = false;
			}

			internal List<RelationshipCache.Relationship> GetRelationships()
			{
				return this._rels;
			}

			/// <summary>
			/// Removes the entry from both the list and the XML tree so the two stay in step; its
			/// id stays in the used-id set.
			/// </summary>
			public void Remove(string relationshipId)
			{
				this.IsDirty = true;
				RelationshipCache.Relationship rel = this._rels.Find((RelationshipCache.Relationship it) => it.Id == relationshipId);
				this._rels.Remove(rel);
				rel.Element.Remove();
			}

			public void SetTarget(string relationshipId, string newValue)
			{
				this.IsDirty = true;
				RelationshipCache.Relationship rel = this._rels.Find((RelationshipCache.Relationship it) => it.Id == relationshipId);
				rel.Target = newValue;
				// Writes the same attribute the Relationship constructor reads as Target, so a
				// reload sees the new value.
				rel.Element.SetAttributeValue(StringTable.GetString(21034), newValue);
			}

			internal RelationshipCache.Relationship CloneRelationship(RelationshipCache.Relationship rel, string newId)
			{
				this.IsDirty = true;
				// The element already has a parent, so LINQ to XML adds a copy of it, which
				// becomes the root's last node; the next line picks up that copy and gives it the
				// new id.
				this.Document.Root.Add(rel.Element);
				XElement element = rel.Element.Parent.LastNode as XElement;
				element.SetAttributeValue(StringTable.GetString(21050), newId);
				// Recorded like a caller-given id, so later generated ids skip it.
				this._existingIds.Add(newId);
				RelationshipCache.Relationship result = new RelationshipCache.Relationship(element);
				this._rels.Add(result);
				return result;
			}

			internal string AddRelationship(string target, string type, TargetMode targetMode, string id)
			{
				// First addition to a part without a relationships file: creates the part and an
				// empty root document.
				if (this._part == null)
				{
					this._part = this._original.CreatePart(this._uri, StringTable.GetString(20888));
					this._rels = new List<RelationshipCache.Relationship>();
					this.Document = new XDocument(new XDeclaration(StringTable.GetString(21058), StringTable.GetString(21068), StringTable.GetString(21082)), new object[]{new XElement(XName.Get(StringTable.GetString(21094), StringTable.GetString(21124)))});
				}
				this.IsDirty = true;
				// Generated ids start one past the current count and step up until unused. E.g.
				// with 3 relationships and r1 to r4 taken, "r4" is rejected and "r5" is returned.
				int offset = 1;
				if (id == null)
				{
					do
					{
						id = "r" + (this._rels.Count + offset++);
					}
					while (this._existingIds.Contains(id));
				}
				// Caller-given ids are also recorded, so later generated ids avoid them.
				this._existingIds.Add(id);
				XElement xelement = new XElement(XName.Get(StringTable.GetString(21258), StringTable.GetString(21124)), new object[]{new XAttribute(StringTable.GetString(21050), id), new XAttribute(StringTable.GetString(21286), type), new XAttribute(StringTable.GetString(21034), target)});
				// Internal mode is left implicit; only External writes the mode attribute.
				if (targetMode == TargetMode.External)
				{
					xelement.SetAttributeValue(StringTable.GetString(21298), StringTable.GetString(21322));
				}
				RelationshipCache.Relationship item = new RelationshipCache.Relationship(xelement);
				this._rels.Add(item);
				this.Document.Root.Add(xelement);
				return id;
			}
		}

		/// <summary>
		/// Snapshot of one relationship element. Only Target can change after construction.
		/// </summary>
		internal sealed class Relationship
		{
			internal readonly XElement Element;

			public readonly string Id;

			public readonly string Type;

			public readonly TargetMode TargetMode;

			private string _target;

			/// <summary>
			/// The setter changes only this object; SetTarget on the file also updates the XML.
			/// </summary>
			public string Target
			{
				get
				{
					return this._target;
				}
				set
				{
					this._target = value;
				}
			}

			public Uri GetTargetUri()
			{
				return new Uri(this.Target, UriKind.RelativeOrAbsolute);
			}

			internal Relationship(XElement element)
			{
				this.Element = element;
				XAttribute idAttribute = element.Attribute(StringTable.GetString(21050));
				XAttribute typeAttribute = element.Attribute(StringTable.GetString(21286));
				XAttribute targetAttribute = element.Attribute(StringTable.GetString(21034));
				XAttribute modeAttribute = element.Attribute(StringTable.GetString(21298));
				this.Id = idAttribute != null ? idAttribute.Value : null;
				this.Type = typeAttribute != null ? typeAttribute.Value : null;
				this.Target = targetAttribute != null ? targetAttribute.Value : null;
				// External only when the mode attribute is present and equals entry 21322; any
				// other or missing value counts as Internal.
				this.TargetMode = (modeAttribute == null || modeAttribute.Value != StringTable.GetString(21322)) ? TargetMode.Internal : TargetMode.External;
			}
		}
	}
}
