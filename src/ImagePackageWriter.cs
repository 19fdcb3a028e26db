/*
 * Builds new parts inside an open package: image parts, scaled drawing parts, entry parts,
 * repeated copies of a group of source parts with their linked, referenced, drawing, embedded and
 * comment parts, and a custom data part tied to the indexer's saved part. The constructor deletes
 * one old part, builds a PackageIndexer over the package and reads alias replacements. Most later
 * methods work through that indexer's relationship cache and id generator. GenerateParts drives
 * the cloning: CloneSlide makes each copy and its dependent parts, then comment cloning, formula
 * rewriting and link rewriting run for each copy before saving. ApplyOptionalId finishes by saving
 * the indexer and, when given a value, adding the custom data part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using ELVIVEX.Templater;

namespace Templating
{
	/// <summary>
	/// Holds running state across calls: a copy count, a base URI and one StringBuilder handed to
	/// every rewrite, so calls on one writer should not overlap.
	/// </summary>
	internal sealed class ImagePackageWriter
	{
		/// <summary>
		/// Built in the constructor after the old part is deleted. The writing and cloning methods
		/// below use its relationship cache, id generator and options.
		/// </summary>
		internal readonly PackageIndexer Indexer;

		public ImagePackageWriter(Package package, Regex searchRegexp, Func<object, string, string[], object>[] customFunctions, CancellationToken cancellationToken, int maxSubstitutionsPerRun, int maxItemsInCollection, Func<XDocument, ImageInfo> imageProvider, ITemplate formatterExtensions, bool enableInternalExpressions, Options options)
		{
			this.package = package;
			this.cancellationToken = cancellationToken;
			// The deletion happens before the indexer is created, so the indexer's content-type
			// lookup never returns the removed part. Only the first part of that content type is
			// removed.
			PackagePart oldSettingsPart = this.GetPartsByContentType(StringTable.Get(38986)).FirstOrDefault();
			if (oldSettingsPart != null)
			{
				this.package.DeletePart(oldSettingsPart.Uri);
			}
			// Passing GetPartsByContentType as a delegate lets the indexer query the package as it
			// is at each call rather than a fixed list.
			this.Indexer = new PackageIndexer(new Func<string, IEnumerable<PackagePart>>(this.GetPartsByContentType), customFunctions, searchRegexp, cancellationToken, maxSubstitutionsPerRun, maxItemsInCollection, this.package, formatterExtensions, enableInternalExpressions, options);
			// Stays as the empty replacements if no part in the package passes every check below.
			var replacements = TagHelper.EmptyReplacements;
			// The loop has no break, so if several parts qualify, the last one enumerated sets
			// both the replacements and the base URI.
			foreach (PackagePart part in this.package.GetParts())
			{
				if (part.ContentType == StringTable.Get(29712))
				{
					// Only the first relationship of the given type is followed. Its target is
					// resolved relative to the part's own URI.
					var relationship = this.Indexer.Relationships.GetRelationshipsByType(part, StringTable.Get(29746)).FirstOrDefault();
					if (relationship != null)
					{
						var storagePart = this.package.GetPart(PackageHelper.ResolveRelative(part.Uri, relationship.GetTargetUri()));
						if (storagePart != null)
						{
							var document = PackageHelper.LoadDocument(storagePart);
							// A part qualifies only if its related storage part's root carries the
							// auxiliary attribute and the part's own root has the expected empty
							// root name.
							var attribute = document.Root.Attribute(PackageHelper.AuxiliaryName);
							if (attribute != null)
							{
								var customPart = new PartDocument(part);
								if (customPart.Document.Root.Name == PackageHelper.EmptyRootName)
								{
									replacements = PackageHelper.ReadAliases(customPart.Document);
									this.SetBaseUri(customPart.Part.Uri);
								}
							}
						}
					}
				}
			}
			// Assigned after the loop because the field is readonly and the loop may replace the
			// local value more than once.
			this.Replacements = replacements;
			this.imageProvider = imageProvider;
		}

		internal readonly KeyValuePair<string, string>[] Replacements;

		internal readonly Dictionary<string, TemplateTag[]> TagCache = new Dictionary<string, TemplateTag[]>();

		/// <summary>
		/// CloneSlide looks up each source part here to pick its child id. A source part with no
		/// entry makes GenerateParts throw KeyNotFoundException.
		/// </summary>
		internal readonly Dictionary<PackagePart, int> PartIndexes = new Dictionary<PackagePart, int>();

		/// <summary>
		/// Null unless the constructor found a qualifying part.
		/// </summary>
		internal Uri BaseUri() { return this.baseUri; }

		private void SetBaseUri(Uri value) { this.baseUri = value; }

		private readonly Package package;

		private readonly Func<XDocument, ImageInfo> imageProvider;

		private readonly CancellationToken cancellationToken;

		/// <summary>
		/// Shared by every FieldTemplate and link rewrite that GenerateParts makes, so two
		/// GenerateParts calls on the same writer must not run at once.
		/// </summary>
		private readonly StringBuilder buffer = new StringBuilder();

		/// <summary>
		/// Running total of copies requested over all GenerateParts calls, checked against
		/// Options.SheetsLimit.
		/// </summary>
		private int totalCopies;

		private Uri baseUri;

		public IEnumerable<PackagePart> GetPartsByContentType(string contentType)
		{
			var selectedPackageParts = this.package.GetParts().Where(part => part.ContentType == contentType);
			// ToList takes a snapshot, so callers may create or delete parts afterwards without
			// disturbing the enumeration of the returned list.
			return selectedPackageParts.ToList<PackagePart>();
		}

		public PartRewriter.ShapeNode WriteImage(ImageInfo imageInfo, PartRewriter rewriter, RangeReference.CellPosition position)
		{
			// The image is stored uncompressed under a unique name built from fixed strings plus
			// the image's extension.
			PackagePart imagePart = PackageHelper.CreateUniquePart(this.package, StringTable.Get(39136), StringTable.Get(36758), StringTable.Get(38086) + imageInfo.Extension, StringTable.Get(3750) + imageInfo.Extension, CompressionOption.NotCompressed);
			using (Stream stream = imagePart.GetStream(FileMode.Create, FileAccess.Write))
			{
				// CopyTo reads from the content stream's current position, so a stream already
				// read to its end writes an empty part. The part stream is closed before the
				// rewriter adds the image.
				imageInfo.Content.CopyTo(stream);
			}
			return rewriter.AddImage(imageInfo, imagePart, position);
		}

		internal PartRewriter.ShapeNode WriteImageFromXml(XDocument document, PartRewriter rewriter, RangeReference.CellPosition position)
		{
			// Stays null when there is no provider or the provider returns null. The drawing part
			// is still added, and the rewriter receives a null image part.
			PackagePart imagePart = null;
			if (this.imageProvider != null)
			{
				ImageInfo imageInfo = this.imageProvider(document);
				if (imageInfo != null)
				{
					imagePart = PackageHelper.CreateUniquePart(this.package, StringTable.Get(39136), StringTable.Get(36758), StringTable.Get(38086) + imageInfo.Extension, StringTable.Get(3750) + imageInfo.Extension, CompressionOption.NotCompressed);
					using (Stream stream = imagePart.GetStream(FileMode.Create, FileAccess.Write))
					{
						imageInfo.Content.CopyTo(stream);
					}
				}
			}
			long width;
			long height;
			// Width and height come back from AddScaledDocument and are passed straight to the
			// rewriter.
			PackagePart drawingPart = PackageHelper.AddScaledDocument(this.package, StringTable.Get(39136), document, this.cancellationToken, out width, out height);
			return rewriter.AppendImageElement(drawingPart, position, width, height, imagePart);
		}

		public PartRewriter CreateSlideEntry(XDocument document, PackagePart sourcePart)
		{
			PackagePart newPart = PackageHelper.CreateUniquePart(this.package, StringTable.Get(39158), StringTable.Get(1050), StringTable.Get(39186), StringTable.Get(12000), CompressionOption.Normal);
			// Adds a relationship from the source part to the new part. Passing null lets the
			// cache assign the id, which is then written into the new entry element.
			string relationshipId = this.Indexer.Relationships.AddRelationship(sourcePart, newPart.Uri.OriginalString, StringTable.Get(13518), TargetMode.Internal, null);
			XElement firstNode = document.Root.Element(XmlNames.XmlName15);
			XElement secondNode = document.Root.Element(XmlNames.XmlName17);
			XElement entry = XElement.Parse(string.Format(CultureInfo.InvariantCulture, StringTable.Get(39304), new object[] { relationshipId }));
			// The entry goes before the first of the two elements that exists, checked in that
			// order. It goes at the end of the root only when neither exists.
			if (firstNode != null)
			{
				firstNode.AddBeforeSelf(entry);
			}
			else if (secondNode != null)
			{
				secondNode.AddBeforeSelf(entry);
			}
			else
			{
				document.Root.Add(entry);
			}
			// The new part gets fixed starting content. The caller's document is changed in memory
			// but is not saved here.
			PackageHelper.SaveDocument(newPart, XDocument.Parse(StringTable.Get(39656)), this.cancellationToken);
			// The returned rewriter ties the new part to its source through the indexer's shared
			// relationship cache.
			return new PartRewriter(this.Indexer.Relationships, newPart, sourcePart);
		}

		internal void ApplyImageToShape(ImageInfo imageInfo, XElement element, PartRewriter rewriter)
		{
			PackageHelper.AttachImage(this.package, this.Indexer.Relationships, StringTable.Get(39136), rewriter.Part, element, imageInfo);
		}

		internal void ApplyRelationsToDocument(XDocument document, XElement element, PartRewriter rewriter)
		{
			PackageHelper.AttachDocument(this.package, this.Indexer.Relationships, StringTable.Get(39136), rewriter.Part, element, document, this.imageProvider);
		}

		/// <summary>
		/// Copies are counted across every call on this writer. A negative SheetsLimit means no
		/// limit. The total is raised before the check, so a call that throws still adds to it. For
		/// example, with SheetsLimit 5, calls of 3 and then 3 give 6 and the second call throws before cloning
		/// anything.
		/// </summary>
		public List<SlideOutput> GenerateParts(int times, List<PartDocument> documents, Func<PackagePart, IEnumerable<string>> getSimpleParameters)
		{
			// If documents is empty, the list access below throws ArgumentOutOfRangeException
			// after totalCopies has already been raised.
			this.totalCopies += times;
			if (this.Indexer.Options.SheetsLimit >= 0 && this.totalCopies > this.Indexer.Options.SheetsLimit)
			{
				throw new ApplicationException(string.Concat(new object[] { StringTable.Get(40112), this.totalCopies, StringTable.Get(40166), this.Indexer.Options.SheetsLimit }));
			}
			// The capacity fits every copy. For example, 2 times over 3 documents gives 6 outputs,
			// ordered copy by copy: the three documents of the first copy, then the three of the
			// second.
			var newParts = new List<SlideOutput>(times * documents.Count);
			// Cloning starts at the element the indexer holds for the last document's URI.
			XElement anchor = this.Indexer.GetElementForUri(documents[documents.Count - 1].Part.Uri);
			var simpleParameters = new List<string>();
			// This pass runs once per call, before any copy is made. It gathers parameter names
			// from all documents and commits hyperlinks and bookmark attributes on the source
			// parts.
			foreach (var document in documents)
			{
				simpleParameters.AddRange(getSimpleParameters.Invoke(document.Part));
				List<FieldTemplate> hyperlinks = this.Indexer.GetHyperlinks(document.Part);
				List<ResponsiveImage> bookmarks = this.Indexer.GetBookmarks(document.Part);
				foreach (var hyperlink in hyperlinks)
				{
					hyperlink.Commit(false);
				}
				foreach (var bookmark in bookmarks)
				{
					bookmark.WriteAttribute();
				}
			}
			for (var i = 0; i < times; i++)
			{
				// New maps are made for each copy, so part and file-name mappings from one copy
				// never carry into the next.
				var bundles = new List<SlideBundle>();
				var fileNames = new Dictionary<string, string>();
				var partMap = new Dictionary<PackagePart, PackagePart>();
				foreach (var document in documents)
				{
					var bundle = this.CloneSlide(document.Part, anchor, fileNames);
					bundles.Add(bundle);
					// Each clone moves the anchor to the next sibling node. A non-element sibling
					// throws InvalidCastException, and a missing sibling leaves null for the next
					// clone.
					anchor = (XElement)anchor.NextNode;
					newParts.Add(bundle.Output);
					partMap[document.Part] = bundle.Output.Part;
				}
				// Keyed by record id. When two bundles produce the same id, the later one wins.
				var links = new Dictionary<string, PartLinkSet.RelinkResult>();
				foreach (var bundle in bundles)
				{
					foreach (var link in bundle.Output.ImageRecords)
					{
						links[link.Id] = link;
					}
				}
				// Comment parts are cloned only after every link record of this copy is collected,
				// because CloneCommentParts looks up new names in links.
				var index = 0;
				foreach (var document in documents)
				{
					this.CloneCommentParts(document.Part, bundles[index++].Output, links);
				}
				var nameMap = new Dictionary<string, string>();
				// Each parameter must match an id in this copy's links. Otherwise
				// KeyNotFoundException stops the call with earlier copies already written.
				foreach (var parameter in simpleParameters)
				{
					nameMap[parameter] = links[parameter].NewName;
				}
				foreach (var bundle in bundles)
				{
					// Every formula element in the cloned document is re-rendered with this copy's
					// part, name and file maps. The document is then saved into the new part,
					// which is where CloneSlide's in-memory changes get written.
					foreach (XElement element in bundle.SlideDocument.Descendants(XmlNames.Formula))
					{
						var field = new FieldTemplate(element, element.Value, (PartBuilder.SegmentEntry)null, new Func<string, PackagePart>(this.Indexer.GetPartByTarget), new Func<Uri, string>(this.Indexer.GetIdForUri), bundle.Output.Part, new Func<string, bool>(this.Indexer.IdGenerator.IsNameReserved), this.buffer);
						element.Value = field.RenderWithMappings(partMap, nameMap, fileNames);
					}
					PackageHelper.SaveDocument(bundle.Output.Part, bundle.SlideDocument, this.cancellationToken);
				}
				// Linked documents are rewritten with the same maps and saved after all bundle
				// documents of this copy.
				foreach (var link in links.Values)
				{
					PartLinkSet.RewriteDescendants(link.Document, link.Part, partMap, nameMap, fileNames, new Func<string, PackagePart>(this.Indexer.GetPartByTarget), new Func<Uri, string>(this.Indexer.GetIdForUri), new Func<string, bool>(this.Indexer.IdGenerator.IsNameReserved), this.buffer);
					PackageHelper.SaveDocument(link.Part, link.Document, this.cancellationToken);
				}
			}
			return newParts;
		}

		private SlideBundle CloneSlide(PackagePart sourcePart, XElement anchor, Dictionary<string, string> fileNames)
		{
			// Each clone consumes one numeric id from the indexer, taken before the new part is
			// created.
			int numericId = this.Indexer.NextNumericId();
			PackagePart newPart = PackageHelper.CreateUniquePart(this.package, StringTable.Get(40204), StringTable.Get(4544), StringTable.Get(40236), StringTable.Get(12000), CompressionOption.Normal);
			int partIndex = this.PartIndexes[sourcePart];
			// Skip(partIndex).First() takes the zero-based child id at that index. An index at or
			// past the number of child ids throws InvalidOperationException.
			string imageName = this.Indexer.GetChildIds().Skip(partIndex).First();
			string childValue = this.Indexer.GetChildIdValue(partIndex);
			string relationshipId = this.Indexer.AddRelationshipElement(newPart.Uri, numericId, anchor, childValue);
			var output = new SlideOutput { Part = newPart, ImageName = imageName, ImageRelationshipId = relationshipId };
			// The new part starts with all of the source's relationships. The three Clone calls
			// below replace some of them with relationships to fresh copies, reusing the same ids
			// so ids written in the cloned document still resolve.
			this.Indexer.Relationships.CopyRelationships(sourcePart, newPart);
			this.Indexer.CopyFragments(sourcePart, newPart, fileNames);
			this.CloneLinkedParts(newPart, output);
			this.CloneReferencedParts(newPart, output, sourcePart);
			this.CloneDrawingParts(newPart, output);
			// The document is loaded from the source part, not the new part. An attribute on a
			// nested element is removed in memory when present, and GenerateParts later saves the
			// result into the new part.
			XDocument document = PackageHelper.LoadDocument(sourcePart);
			XElement element = document.Root.Element(XmlNames.XmlName51);
			if (element != null)
			{
				element = element.Element(XmlNames.XmlName52);
				if (element != null)
				{
					var oldAttribute = element.Attribute(StringTable.Get(40386));
					if (oldAttribute != null)
					{
						oldAttribute.Remove();
					}
				}
			}
			return new SlideBundle { Output = output, SlideDocument = document };
		}

		private void CloneLinkedParts(PackagePart part, SlideOutput output)
		{
			// ToList is needed because the loop removes relationships from the same part while
			// iterating.
			foreach (RelationshipCache.Relationship relationship in this.Indexer.Relationships.GetRelationshipsByType(part, StringTable.Get(12012)).ToList())
			{
				this.Indexer.Relationships.RemoveRelationship(part, relationship.Id);
				// Only the file name of the target is kept and joined to a fixed prefix, so any
				// folder in the target is ignored.
				var uri = new Uri(StringTable.Get(40412) + Path.GetFileName(relationship.Target), UriKind.Relative);
				// The copy reuses the removed relationship's id. GenerateParts later uses the
				// returned record for name mapping and link rewriting.
				PartLinkSet.RelinkResult link = PartLinkSet.CreatePartCopy(part, this.package.GetPart(uri), this.Indexer.IdGenerator, this.Indexer.Relationships, relationship.Id);
				output.ImageRecords.Add(link);
			}
		}

		private void CloneReferencedParts(PackagePart part, SlideOutput output, PackagePart sourcePart)
		{
			foreach (RelationshipCache.Relationship relationship in this.Indexer.Relationships.GetRelationshipsByType(part, StringTable.Get(13518)).ToList())
			{
				// A fresh part is created for every relationship, even when two relationships
				// target the same part.
				PackagePart copy = PackageHelper.CreateUniquePart(this.package, StringTable.Get(39158), StringTable.Get(1050), StringTable.Get(39186), StringTable.Get(12000), CompressionOption.Normal);
				this.Indexer.Relationships.RemoveRelationship(part, relationship.Id);
				// Re-adding the relationship with the old id points that id at the copy.
				this.Indexer.Relationships.AddRelationship(part, copy.Uri.OriginalString, StringTable.Get(13518), TargetMode.Internal, relationship.Id);
				var uri = new Uri(StringTable.Get(40438) + Path.GetFileName(relationship.Target), UriKind.Relative);
				XDocument document = PackageHelper.LoadDocument(this.package.GetPart(uri));
				PackagePart original = this.package.GetPart(uri);
				// Each child relationship of the original is repeated on the copy with the same
				// id, type and target mode. Only children of one type get their target cloned
				// through CloneEmbeddedPart; the others still point at the shared targets.
				foreach (RelationshipCache.Relationship child in this.Indexer.Relationships.GetRelationships(original))
				{
					if (child.Type == StringTable.Get(40468))
					{
						Uri target = this.CloneEmbeddedPart(part, output, new Uri(child.Target, UriKind.RelativeOrAbsolute), sourcePart);
						this.Indexer.Relationships.AddRelationship(copy, target.OriginalString, child.Type, child.TargetMode, child.Id);
					}
					else
					{
						this.Indexer.Relationships.AddRelationship(copy, child.Target, child.Type, child.TargetMode, child.Id);
					}
				}
				// The XML is saved unchanged, so only the relationships differ from the original.
				PackageHelper.SaveDocument(copy, document, this.cancellationToken);
				output.LinkParts.Add(copy);
			}
		}

		private void CloneDrawingParts(PackagePart part, SlideOutput output)
		{
			// Both loops copy only the XML of each target into a new part and repoint the
			// relationship id at it. Relationships of the targets themselves are not copied here.
			foreach (RelationshipCache.Relationship relationship in this.Indexer.Relationships.GetRelationshipsByType(part, StringTable.Get(13202)).ToList())
			{
				PackagePart copy = PackageHelper.CreateUniquePart(this.package, StringTable.Get(40618), StringTable.Get(40628), StringTable.Get(40648), StringTable.Get(12000), CompressionOption.Normal);
				this.Indexer.Relationships.RemoveRelationship(part, relationship.Id);
				this.Indexer.Relationships.AddRelationship(part, copy.Uri.OriginalString, StringTable.Get(13202), TargetMode.Internal, relationship.Id);
				var uri = new Uri(StringTable.Get(40796) + Path.GetFileName(relationship.Target), UriKind.Relative);
				XDocument document = PackageHelper.LoadDocument(this.package.GetPart(uri));
				PackageHelper.SaveDocument(copy, document, this.cancellationToken);
				output.ShapeParts.Add(copy);
			}
			// Same pattern for a second relationship type, with its own naming and target folder.
			foreach (RelationshipCache.Relationship relationship in this.Indexer.Relationships.GetRelationshipsByType(part, StringTable.Get(13358)).ToList())
			{
				PackagePart copy = PackageHelper.CreateUniquePart(this.package, StringTable.Get(39158), StringTable.Get(40808), StringTable.Get(40832), StringTable.Get(40948), CompressionOption.Normal);
				this.Indexer.Relationships.RemoveRelationship(part, relationship.Id);
				this.Indexer.Relationships.AddRelationship(part, copy.Uri.OriginalString, StringTable.Get(13358), TargetMode.Internal, relationship.Id);
				var uri = new Uri(StringTable.Get(40438) + Path.GetFileName(relationship.Target), UriKind.Relative);
				XDocument document = PackageHelper.LoadDocument(this.package.GetPart(uri));
				PackageHelper.SaveDocument(copy, document, this.cancellationToken);
				output.ChartParts.Add(copy);
			}
		}

		private Uri CloneEmbeddedPart(PackagePart part, SlideOutput output, Uri target, PackagePart sourcePart)
		{
			// The copy is created before the original is read, so every call yields a new part,
			// even for a target already cloned by an earlier call.
			PackagePart copy = PackageHelper.CreateUniquePart(this.package, StringTable.Get(40960), StringTable.Get(1828), StringTable.Get(14806), StringTable.Get(12000), CompressionOption.Normal);
			var originalUri = new Uri(StringTable.Get(40984) + Path.GetFileName(target.ToString()), UriKind.Relative);
			PackagePart original = this.package.GetPart(originalUri);
			XDocument document = PackageHelper.LoadDocument(original);
			// Relationships are copied first. Formulas in the document are then retargeted from
			// the source part to the new part before the document is saved.
			this.Indexer.Relationships.CopyRelationships(original, copy);
			ChartFormulaRewriter.Retarget(document, this.Indexer, sourcePart, part);
			PackageHelper.SaveDocument(copy, document, this.cancellationToken);
			foreach (RelationshipCache.Relationship relationship in this.Indexer.Relationships.GetRelationships(copy))
			{
				// Targets are resolved against the original's URI, since the copied relative
				// targets were written for that location.
				Uri resourceUri = PackageHelper.ResolveRelative(originalUri, relationship.GetTargetUri());
				// Targets with no part in the package are left untouched.
				if (!this.package.PartExists(resourceUri))
				{
					continue;
				}
				string fileName = Path.GetFileName(resourceUri.ToString());
				string baseName = PackageHelper.TrimNumericSuffix(fileName);
				// If TrimNumericSuffix gives null, the resource is not duplicated and the copy keeps
				// pointing at the original resource.
				if (baseName == null)
				{
					continue;
				}
				string extension = Path.GetExtension(fileName);
				PackagePart resource = this.package.GetPart(resourceUri);
				// The duplicate keeps the resource's content type, compression and extension,
				// takes the trimmed base name, and is made unique by CreateUniquePart.
				PackagePart resourceCopy = PackageHelper.CreateUniquePart(this.package, StringTable.Get(40960), baseName, resource.ContentType, extension, resource.CompressionOption);
				using (Stream copyStream = resourceCopy.GetStream(FileMode.Create, FileAccess.Write))
				{
					using (Stream input = resource.GetStream(FileMode.Open, FileAccess.Read))
					{
						input.CopyTo(copyStream);
					}
				}
				// Only the copy's relationship is repointed. The original embedded part keeps its
				// link to the original resource.
				this.Indexer.Relationships.SetRelationshipTarget(copy, relationship.Id, resourceCopy.Uri.ToString());
			}
			output.EmbeddedParts.Add(copy);
			return copy.Uri;
		}

		private void CloneCommentParts(PackagePart sourcePart, SlideOutput output, Dictionary<string, PartLinkSet.RelinkResult> links)
		{
			PackagePart slidePart = output.Part;
			// Works on the new part's relationships, which CloneSlide copied from the source, so
			// each comment relationship here still targets the source's comment part until it is
			// replaced below.
			foreach (RelationshipCache.Relationship relationship in this.Indexer.Relationships.GetRelationshipsByType(slidePart, StringTable.Get(20668)).ToList())
			{
				// Each comment part gets a new sheet id. The id is written into its root attribute
				// and registered for the notes part through AddPageElement.
				int sheetId = this.Indexer.IdGenerator.NextSheetId();
				PackagePart commentPart = PackageHelper.CreateUniquePart(this.package, StringTable.Get(41010), StringTable.Get(41044), StringTable.Get(41068), StringTable.Get(12000), CompressionOption.Normal);
				PackagePart notesPart = PackageHelper.CreateUniquePart(this.package, StringTable.Get(41220), StringTable.Get(41252), StringTable.Get(41296), StringTable.Get(12000), CompressionOption.Normal);
				this.Indexer.Relationships.RemoveRelationship(slidePart, relationship.Id);
				this.Indexer.Relationships.AddRelationship(slidePart, commentPart.Uri.OriginalString, StringTable.Get(20668), TargetMode.Internal, relationship.Id);
				var originalUri = new Uri(StringTable.Get(41468) + Path.GetFileName(relationship.Target), UriKind.Relative);
				PackagePart original = this.package.GetPart(originalUri);
				XDocument commentDocument = PackageHelper.LoadDocument(original);
				// If the root lacks this attribute, Attribute returns null and the assignment
				// throws NullReferenceException.
				commentDocument.Root.Attribute(StringTable.Get(18628)).Value = sheetId.ToString();
				List<RelationshipCache.Relationship> children = this.Indexer.Relationships.GetRelationships(original).ToList();
				// The original must have exactly one relationship, the one followed to its notes
				// part. Zero or several throw InvalidDataException carrying the count.
				if (children.Count != 1)
				{
					throw new InvalidDataException(string.Concat(StringTable.Get(41504), children.Count));
				}
				var notesUri = new Uri(StringTable.Get(41612) + Path.GetFileName(children[0].Target), UriKind.Relative);
				XDocument notesDocument = PackageHelper.LoadDocument(this.package.GetPart(notesUri));
				// The relationship to the new notes part gets a cache-assigned id, not the
				// original child's id.
				this.Indexer.Relationships.AddRelationship(commentPart, notesPart.Uri.OriginalString, StringTable.Get(18424), TargetMode.Internal, null);
				this.Indexer.AddPageElement(sheetId, notesPart.Uri);
				XAttribute attribute = notesDocument.Root.Attribute(PackageHelper.RelationshipName);
				if (attribute != null)
				{
					attribute.Remove();
				}
				// Each of these attributes is removed before being added, since XElement.Add
				// throws when the element already has an attribute of that name. The net effect
				// sets them to 0 and 1.
				attribute = notesDocument.Root.Attribute(StringTable.Get(41646));
				if (attribute != null)
				{
					attribute.Remove();
				}
				notesDocument.Root.Add(new XAttribute(StringTable.Get(41646), 0));
				attribute = notesDocument.Root.Attribute(StringTable.Get(41666));
				if (attribute != null)
				{
					attribute.Remove();
				}
				notesDocument.Root.Add(new XAttribute(StringTable.Get(41666), 1));
				XElement content = PackagePartEditor.FindContentElement(notesDocument);
				// A link key, when present, must exist in this copy's links, otherwise
				// KeyNotFoundException is thrown.
				string linkKey = PackagePartEditor.ReadAttributeValue(content);
				if (linkKey != null)
				{
					content.Attribute(StringTable.Get(4286)).Value = links[linkKey].NewName;
				}
				string name = PackagePartEditor.ReadNameAttribute(content);
				if (name != null)
				{
					// The indexer recomputes the name from the source and new part URIs.
					content.Attribute(StringTable.Get(4544)).Value = this.Indexer.GetIdsBetween(name, sourcePart.Uri, slidePart.Uri);
				}
				// Both parts are saved only after all edits, then recorded on the output for the
				// caller.
				PackageHelper.SaveDocument(commentPart, commentDocument, this.cancellationToken);
				PackageHelper.SaveDocument(notesPart, notesDocument, this.cancellationToken);
				output.CommentParts.Add(commentPart);
				output.NotesParts.Add(notesPart);
			}
		}

		private void AddCustomDataPart(PackagePart part, string value)
		{
			// The registry is the first part of one content type, loaded eagerly. It is null when
			// no part has that type.
			var registry = this.package.GetParts()
				.Where(p => p.ContentType == StringTable.Get(28968))
				.Select(p => new { Part = p, Document = PackageHelper.LoadDocument(p) })
				.FirstOrDefault();
			XDocument document = PackageHelper.LoadDocument(part);
			// First throws InvalidOperationException when the document has no element with that
			// local name.
			XElement list = document.Descendants().First(e => e.Name.LocalName == StringTable.Get(10322));
			XElement existing = list.Elements().FirstOrDefault(e => e.Attribute(StringTable.Get(4286)) != null && e.Attribute(StringTable.Get(4286)).Value == StringTable.Get(42946));
			// When an entry with the fixed name already exists, only a flag attribute with one
			// specific value is removed and the method returns. No new part is made, the registry
			// is untouched and the value argument is not used.
			if (existing != null)
			{
				XAttribute flag = existing.Attribute(StringTable.Get(18410));
				if (flag != null && flag.Value == StringTable.Get(10584))
				{
					flag.Remove();
				}
				return;
			}
			// The next index is one above the largest numeric id among the list entries, and 1
			// when there are none because FirstOrDefault gives 0. For example, ids 2 and 5 give 6,
			// and the loop below steps past any existing part name. A non-numeric id makes
			// int.Parse throw.
			int index = list.Elements()
				.Select(e => e.Attribute(StringTable.Get(18392)))
				.Where(a => a != null)
				.Select(a => int.Parse(a.Value))
				.OrderByDescending(id => id)
				.FirstOrDefault() + 1;
			while (this.package.PartExists(new Uri(StringTable.Get(41696) + index + StringTable.Get(12000), UriKind.Relative)))
			{
				index++;
			}
			PackagePart dataPart = this.package.CreatePart(new Uri(StringTable.Get(41696) + index + StringTable.Get(12000), UriKind.Relative), StringTable.Get(40236));
			XDocument dataDocument;
			if (registry != null)
			{
				XAttribute counter = registry.Document.Root.Attribute(StringTable.Get(29126));
				// The data document uses the counter value from before the increment, or 1 when
				// there is no counter. A counter of 4 is rewritten as 5, and the data refers to 4.
				long current = counter != null ? long.Parse(counter.Value) : 1L;
				XAttribute total = registry.Document.Root.Attribute(StringTable.Get(4460));
				if (counter != null)
				{
					counter.Value = (current + 1L).ToString();
				}
				// The total is raised separately, and only when present.
				if (total != null)
				{
					total.Value = (long.Parse(total.Value) + 1L).ToString();
				}
				// The registry gains an element carrying the value and is saved before the data
				// document is built.
				registry.Document.Root.Add(new XElement(XName.Get(StringTable.Get(10286), StringTable.Get(4318)),
					new XElement(XName.Get(StringTable.Get(572), StringTable.Get(4318)),
						new XElement(XName.Get(StringTable.Get(14426), StringTable.Get(4318)),
							new XElement(XName.Get(StringTable.Get(29198), StringTable.Get(4318)))),
						new XElement(XName.Get(StringTable.Get(702), StringTable.Get(4318)), value))));
				PackageHelper.SaveDocument(registry.Part, registry.Document, this.cancellationToken);
				dataDocument = XDocument.Parse(string.Format(CultureInfo.InvariantCulture, StringTable.Get(41740), new object[] { StringTable.Get(42788) + current + StringTable.Get(42830) }));
			}
			else
			{
				// Without a registry, the value itself is embedded in the data document.
				dataDocument = XDocument.Parse(string.Format(CultureInfo.InvariantCulture, StringTable.Get(41740), new object[] { StringTable.Get(42850) + value + StringTable.Get(42916) }));
			}
			// The relationship is made through the Package API directly rather than the indexer's
			// relationship cache. Its id is written into the new list entry.
			PackageRelationship relationship = part.CreateRelationship(dataPart.Uri, TargetMode.Internal, StringTable.Get(18220));
			// AddFirst puts the new entry ahead of the existing ones.
			list.AddFirst(new XElement(XName.Get(StringTable.Get(4544), StringTable.Get(4318)),
				new XAttribute(XName.Get(StringTable.Get(4286)), StringTable.Get(42946)),
				new XAttribute(XName.Get(StringTable.Get(18392)), index),
				new XAttribute(XName.Get(StringTable.Get(1514), StringTable.Get(33962)), relationship.Id)));
			// The data part is saved before the part that references it.
			PackageHelper.SaveDocument(dataPart, dataDocument, this.cancellationToken);
			PackageHelper.SaveDocument(part, document, this.cancellationToken);
		}

		public void ApplyOptionalId(string value)
		{
			// The indexer is saved whether or not a value is given. A null or empty value skips
			// the custom data part.
			PackagePart part = this.Indexer.Save();
			if (!string.IsNullOrEmpty(value))
			{
				this.AddCustomDataPart(part, value);
			}
		}

		/// <summary>
		/// Collects the parts made for one copy. The clone methods fill the lists, and the list of
		/// outputs is returned to the GenerateParts caller.
		/// </summary>
		public class SlideOutput
		{
			public PackagePart Part;
			public string ImageName;
			public string ImageRelationshipId;
			/// <summary>
			/// The records from which GenerateParts builds its link map and rewrites linked
			/// documents.
			/// </summary>
			public readonly List<PartLinkSet.RelinkResult> ImageRecords = new List<PartLinkSet.RelinkResult>();
			public readonly List<PackagePart> LinkParts = new List<PackagePart>();
			public readonly List<PackagePart> EmbeddedParts = new List<PackagePart>();
			public readonly List<PackagePart> ShapeParts = new List<PackagePart>();
			public readonly List<PackagePart> ChartParts = new List<PackagePart>();
			public readonly List<PackagePart> CommentParts = new List<PackagePart>();
			public readonly List<PackagePart> NotesParts = new List<PackagePart>();
		}

		/// <summary>
		/// Pairs a copy's output with the document loaded from its source part, which stays unsaved
		/// until GenerateParts rewrites its formulas.
		/// </summary>
		public class SlideBundle
		{
			public SlideOutput Output;
			public XDocument SlideDocument;
		}
	}
}
