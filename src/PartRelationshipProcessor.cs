/*
 * Builds one PackagePartEditor for each image relationship of the given parts, pairing it with its
 * relationship part and the piece part it must update, then forwards range operations to all
 * editors. ResolveRelationships must run first: it loads and caches the relationship and piece XML
 * and creates the editors, which all share one log. The span and lookup methods loop over every
 * editor, and Run saves them with the cancellation token given at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ELVIVEX.Templater.Configuration;

namespace Templating
{
    internal sealed class PartRelationshipProcessor
    {
        readonly PackageIndexer _template;
        readonly CancellationToken _cancellation;
        /// <summary>
        /// Parsed XML per part, filled only through LoadXMLs; each editor is handed the cached
        /// document rather than a fresh load.
        /// </summary>
        readonly Dictionary<PackagePart, XDocument> _relationships = new Dictionary<PackagePart, XDocument>();
        readonly Dictionary<PackagePart, XDocument> _parts = new Dictionary<PackagePart, XDocument>();

        readonly List<PackagePartEditor> replacers = new List<PackagePartEditor>();
        readonly StringBuilder _log = new StringBuilder();

        readonly HashSet<PackagePart> _removing = new HashSet<PackagePart>();

        public PartRelationshipProcessor(PackageIndexer template, CancellationToken cancellation)
        {
            _template = template;
            _cancellation = cancellation;
        }
        
        public bool HasHandlers { get { return replacers.Count > 0; } }

        static void LoadXMLs(Dictionary<PackagePart, XDocument> xmls, IEnumerable<PackagePart> relationships)
        {
            foreach (var relationship in relationships)
            {
                // A part already loaded keeps its existing document, so repeated calls do not
                // reparse it.
                if (!xmls.ContainsKey(relationship))
                    xmls[relationship] = PackageHelper.LoadDocument(relationship);
            }
        }

        public void ResolveRelationships(IEnumerable<PackagePart> imagesPartsSource, IEnumerable<PackagePart> relationshipsOfImages, IEnumerable<PackagePart> pieceImages)
        {
            LoadXMLs(_relationships, relationshipsOfImages);
            LoadXMLs(_parts, pieceImages);

            foreach (var part in imagesPartsSource)
            {
                var relationships = _template.Relationships.GetRelationshipsByType(part, FilesHelper.ImageRelationshipType);

                foreach (var relationship in relationships)
                {
                    var origImageName = Path.GetFileName(relationship.Target);

                    // The relationship part is chosen by matching file name; First throws
                    // InvalidOperationException when none matches.
                    var relationshipPart = relationshipsOfImages.First(it => Path.GetFileName(it.Uri.ToString()) == origImageName);
                    
                    var relationshipsXml = _relationships[relationshipPart];
                    // The root attribute is an id that the indexer maps to a URI, whose file name
                    // selects the piece part to update.
                    var rootAttribute = relationshipsXml.Root.Attribute(StringTable.jbq(18628)).Value;
                    var origTagCountUri = _template.GetUriForId(rootAttribute);
                    var search = Path.GetFileName(origTagCountUri.OriginalString);

                    var targetToUpdate = pieceImages.FirstOrDefault(it =>Path.GetFileName(it.Uri.OriginalString) == search);
                    
                    // A missing piece part aborts resolution with an ApplicationException, while
                    // editors added earlier stay in the list.
                    if (targetToUpdate == null)
                    {
                        throw new ApplicationException("Not found image part for name " + search);
                    }
                    
                    replacers.Add(PackagePartEditor.Create(part, relationshipPart, relationshipsXml, targetToUpdate, _parts[targetToUpdate], _template.GetPartByTarget, _log));
                }
            }
        }

        internal void ApplyHandlers(DocumentPartWriter packageProcessor, List<PartLinkSet> toRemove)
        {
            foreach (var part in replacers)
            {
                // Every editor registers with the same writer and receives the same removal list.
                part.RegisterCallback(packageProcessor, toRemove);
            }
        }

        public void ProcessPart(PackagePart part, RangeReference range, int count)
        {
            foreach (var replacer in replacers)
            {
                replacer.InsertSpan(part, range, count);
            }
        }

        public void RenderPart(PackagePart part, RangeReference range, int count)
        {
            foreach (var replacer in replacers)
            {
                replacer.UpdateSpan(part, range, count);
            }
        }

        public void ApplyPart(PackagePart part, RangeReference range, int count)
        {
            foreach (var replacer in replacers)
            {
                replacer.ExtendSpan(part, range, count);
            }
        }

        /// <summary>
        /// Stops at the first editor whose span contains the position.
        /// </summary>
        public bool AnyHandlerAccepts(PackagePart part, RangeReference.CellPosition position)
        {
            foreach (var replacer in replacers)
            {
                if (replacer.IsWithinSpan(part, position))
                    return true;
            }

            return false;
        }

        public bool HasHandlerFor(PackagePart part)
        {
            foreach (var replacer in replacers)
            {
                if (replacer.MainPart == part)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Saves editors in creation order, passing the token to each Save; this loop does not
        /// check it itself.
        /// </summary>
        public void Run()
        {
            foreach (var replacer in replacers)
            {
                replacer.Save(_cancellation);
            }
        }
    }
}
