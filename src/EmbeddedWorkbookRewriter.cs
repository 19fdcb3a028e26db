/*
 * Clones charts that carry embedded workbook data and renders each embedded workbook as its own
 * nested package. ResolveRelatedPart starts at a chart reference in a template part, follows it to
 * the chart part, and then follows the chart's external data element to the embedded part. For
 * each reference it records a ChartExpander and a PartContext, and the PartContext is shared by
 * URI. CopyEmbeddedParts then clones the chart part, the embedded part and the chart's
 * relationships for each recorded reference found in copied XML. FlushAllParts comes last, because
 * it closes every nested package and its stream.
 */
using ELVIVEX.Templater;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Templating
{
    internal class EmbeddedWorkbookRewriter
    {
        private readonly string          _handle;
        private readonly Package          _package;
        private readonly Func<object, string, string[], object>[] customCommands;
        private readonly Regex            _varPattern;
        private readonly CancellationToken _dbCancellation;
        private readonly int               _maxLoopTime;
        private readonly int               _defaultCommandTimeout;
        private readonly Func<XDocument, ImageInfo> _chartOperation;
        private readonly RelationshipCache          _relationships;

        private readonly Dictionary<PartKey, ChartExpander> _srcWsReferencesToMappings = new Dictionary<PartKey, ChartExpander>();    //..//record already created expanders
        private readonly Dictionary<PartKey, Uri>           _srcWsReferencesToTgtUris  = new Dictionary<PartKey, Uri>();              //..//record already resolved embedded package paths
        /// <summary>
        /// One context per embedded part URI, so several chart references that point at the same
        /// embedded part reuse one opened package and one renderer.
        /// </summary>
        private readonly Dictionary<Uri, PartContext>       _contexts                  = new Dictionary<Uri, PartContext>();

        public EmbeddedWorkbookRewriter(string handle, Package package, RelationshipCache resolver,
                             Func<object, string, string[], object>[] customCommands, Regex varPattern, CancellationToken dbCancellation,
                             int maxLoopTime, int defaultCommandTimeout, Func<XDocument, ImageInfo> chartOperation)
        {
            _handle = handle;
            _package = package;
            _relationships = resolver;
            this.customCommands = customCommands;
            _varPattern = varPattern;
            _dbCancellation = dbCancellation;
            _maxLoopTime = maxLoopTime;
            _defaultCommandTimeout = defaultCommandTimeout;
            _chartOperation = chartOperation;
        }

        /// <summary>
        /// Returns null when the item has no relationship attribute, the relationship or the
        /// external data element is missing, or this (part, id) pair was already resolved. A
        /// repeated call for the same reference therefore produces no second expander.
        /// </summary>
        public ChartExpander ResolveRelatedPart(XElement processedItem, PackagePart wsTemplatePart)
        {
            XAttribute relationshipAttribute = processedItem.Attribute(PackageHelper.RelationshipName);
            if (relationshipAttribute == null)
                return null;

            string referenceValue = relationshipAttribute.Value;
            RelationshipCache.Relationship templateRelationship = _relationships.FindRelationship(wsTemplatePart, referenceValue);
            if (templateRelationship == null)
                return null;

            // The relationship target is relative to the template part's URI, so it is resolved
            // against that part before the chart part is looked up.
            PackagePart chartPart = _package.GetPart(PackageHelper.ResolveRelative(wsTemplatePart.Uri, templateRelationship.GetTargetUri()));
            XDocument chartDocument = PackageHelper.LoadDocument(chartPart);

            XElement dataElement = chartDocument.Root.Element(WordXmlNames.ExternalDataName);
            if (dataElement == null)
                return null;

            PartKey key = new PartKey(wsTemplatePart, referenceValue);
            Uri embeddedUri;
            // The URI map doubles as the record of handled keys, and the key is added to it only
            // after every lookup below succeeds.
            if (_srcWsReferencesToTgtUris.TryGetValue(key, out embeddedUri))
                return null;

            XAttribute dataAttribute = dataElement.Attribute(PackageHelper.RelationshipName);
            if (dataAttribute == null)
                return null;

            RelationshipCache.Relationship dataRelationship = _relationships.FindRelationship(chartPart, dataAttribute.Value);
            if (dataRelationship == null)
                return null;

            // The embedded part's path is relative to the chart part, not to the template part.
            embeddedUri = PackageHelper.ResolveRelative(chartPart.Uri, dataRelationship.GetTargetUri());
            _srcWsReferencesToTgtUris.Add(key, embeddedUri);

            PartContext context;
            if (!_contexts.TryGetValue(embeddedUri, out context))
            {
                context = new PartContext(_package.GetPart(embeddedUri), customCommands, _varPattern, _dbCancellation, _maxLoopTime, _defaultCommandTimeout, _chartOperation);
                _contexts.Add(embeddedUri, context);
            }

            // The expander keeps the chart part and its loaded document, which CopyEmbeddedParts
            // later saves into each clone.
            ChartExpander refdXLItem = new ChartExpander(processedItem, chartPart, chartDocument, context.Rewriter);
            _srcWsReferencesToMappings.Add(key, refdXLItem);
            return refdXLItem;
        }

        public void CopyEmbeddedParts(List<XElement> srcWs, PackagePart srcWsPrnt, PackagePart tgtWsPrnt)
        {
            // Only chart elements whose (parent part, relationship id) pair was recorded by
            // ResolveRelatedPart are cloned. Others are skipped.
            foreach (XElement srcItem in srcWs.DescendantsAndSelf(WordXmlNames.ChartName))
            {
                XAttribute attribute = srcItem.Attribute(PackageHelper.RelationshipName);
                if (attribute == null)
                    continue;

                PartKey key = new PartKey(srcWsPrnt, attribute.Value);
                ChartExpander srcWsInfo;
                if (!_srcWsReferencesToMappings.TryGetValue(key, out srcWsInfo))
                    continue;

                RelationshipCache.Relationship templateRelationship = _relationships.FindRelationship(srcWsPrnt, attribute.Value);
                PackagePart clonedTemplatePart = PackageHelper.CreateUniquePart(_package, StringTable.Get(14782) + _handle + StringTable.Get(14788), StringTable.Get(1828), StringTable.Get(14806), StringTable.Get(12000), CompressionOption.Normal);
                // The clone receives the chart document held by the expander, so the relationship
                // ids inside it are the same as the source chart's ids.
                PackageHelper.SaveDocument(clonedTemplatePart, srcWsInfo.ChartDocument, _dbCancellation);

                string relationshipId;
                // When the copy lives in the same parent part, the original id still points at the
                // original chart. A fresh id is therefore added, and the element is rewritten to
                // use it. Otherwise the target parent is expected to already hold a relationship
                // with the same id, and only its target is moved to the clone.
                if (srcWsPrnt == tgtWsPrnt)
                {
                    // The id is built from a prefix plus 24 characters taken from index 4 of the
                    // 36-character GUID text, with every occurrence of one string-table value
                    // removed.
                    relationshipId = StringTable.Get(11822) + Guid.NewGuid().ToString().Substring(4, 24).Replace(StringTable.Get(11828), "");
                    _relationships.AddRelationship(tgtWsPrnt, clonedTemplatePart.Uri.OriginalString, templateRelationship.Type, templateRelationship.TargetMode, relationshipId);
                    attribute.Value = relationshipId;
                }
                else
                {
                    relationshipId = attribute.Value;
                    _relationships.SetRelationshipTarget(tgtWsPrnt, relationshipId, clonedTemplatePart.Uri.OriginalString);
                }

                Uri embeddedUri = _srcWsReferencesToTgtUris[key];
                PartContext context = _contexts[embeddedUri];

                PackagePart clonedEmbeddedPart = PackageHelper.CreateUniquePart(_package, StringTable.Get(14782) + _handle + StringTable.Get(14940), StringTable.Get(14966), StringTable.Get(14980), StringTable.Get(15114), CompressionOption.NotCompressed);
                // The nested package has already read from this stream, and CopyTo starts at the
                // current position. Without the rewind, some or all of the bytes would be left out
                // of the copy.
                context.Stream.Position = 0L;
                using (Stream target = clonedEmbeddedPart.GetStream(FileMode.Create, FileAccess.Write))
                {
                    context.Stream.CopyTo(target);
                }

                // The last URI segment lets the loop below match chart relationships to this
                // embedded part by file name.
                string embeddedFile = context.Uri.ToString().Split('/').LastOrDefault();

                foreach (RelationshipCache.Relationship chartRelationship in _relationships.GetRelationships(srcWsInfo.ChartPart))
                {
                    string templateToResolve = chartRelationship.Target;

                    if (templateToResolve.EndsWith(StringTable.Get(15114), StringComparison.OrdinalIgnoreCase))
                    {
                        if (templateToResolve.Split('/').Last() == embeddedFile)
                        {
                            // The matching relationship is redirected to the cloned embedded part
                            // but keeps its id, because the copied chart XML refers to that id.
                            _relationships.AddRelationship(clonedTemplatePart, clonedEmbeddedPart.Uri.OriginalString, chartRelationship.Type, chartRelationship.TargetMode, chartRelationship.Id);
                            continue;
                        }
                    }

                    if (templateToResolve.EndsWith(StringTable.Get(12000), StringComparison.OrdinalIgnoreCase))
                    {
                        PackagePart cloned_chartPart = _package.GetPart(PackageHelper.ResolveRelative(srcWsInfo.ChartPart.Uri, new Uri(chartRelationship.Target, UriKind.RelativeOrAbsolute)));
                        string chartFile = Path.GetFileName(chartRelationship.Target);

                        //..//package uris look like file paths but aren't (we need the bit before the part name)
                        string longChartPath = cloned_chartPart.Uri.ToString();
                        // For example, if the path is "/x/y/name.abc" (13 characters) and the file
                        // is "name.abc" (8), the folder is Substring(0, 13-8-1) = "/x/y" and the
                        // base name drops the last 4 characters, giving "name". The copy is
                        // created next to the original.
                        PackagePart cloned_chartData = PackageHelper.CreateUniquePart(_package, longChartPath.Substring(0, longChartPath.Length - chartFile.Length - 1), chartFile.Substring(0, chartFile.Length - 4), cloned_chartPart.ContentType, StringTable.Get(12000), CompressionOption.Normal);
                        PackageHelper.SaveDocument(cloned_chartData, PackageHelper.LoadDocument(cloned_chartPart), _dbCancellation);
                        _relationships.AddRelationship(clonedTemplatePart, cloned_chartData.Uri.ToString(), chartRelationship.Type, chartRelationship.TargetMode, chartRelationship.Id);
                    }
                    else
                    {
                        // Any other target is shared, and the clone gets a relationship to the
                        // same target with the same id.
                        _relationships.AddRelationship(clonedTemplatePart, chartRelationship.Target, chartRelationship.Type, chartRelationship.TargetMode, chartRelationship.Id);
                    }
                }

                // Registers the clone under its own part and the id used above, and gives it a
                // fresh context, so FlushAllParts also renders and closes it.
                _srcWsReferencesToTgtUris.Add(new PartKey(clonedEmbeddedPart, relationshipId), clonedEmbeddedPart.Uri);
                _contexts.Add(clonedEmbeddedPart.Uri, new PartContext(clonedEmbeddedPart, customCommands, _varPattern, _dbCancellation, _maxLoopTime, _defaultCommandTimeout, _chartOperation));
            }
        }

        /// <summary>
        /// Expanders are written first. Then each context renders its package, and the package is
        /// flushed before it is closed so its changes reach the part stream, which is disposed
        /// last.
        /// </summary>
        public void FlushAllParts()
        {
            foreach (ChartExpander value in _srcWsReferencesToMappings.Values)
            {
                value.WriteParts(_dbCancellation);
            }

            foreach (PartContext context in _contexts.Values)
            {
                context.Rewriter.Generate(null);
                context.Package.Flush();
                context.Package.Close();
                context.Stream.Dispose();
            }
        }

        /// <summary>
        /// Equality is the default struct equality over both fields, so a part paired with an id
        /// identifies one reference.
        /// </summary>
        private struct PartKey
        {
            public readonly PackagePart Part;
            public readonly string Id;

            public PartKey(PackagePart part, string id)
            {
                Part = part;
                Id = id;
            }
        }

        /// <summary>
        /// Owns the part's read/write stream and the package opened over it. Both stay open until
        /// FlushAllParts closes them.
        /// </summary>
        private class PartContext
        {
            private readonly PackagePart _part;
            public readonly Uri Uri;
            public readonly TemplateRenderer Rewriter;
            public readonly Stream Stream;
            public readonly Package Package;

            public PartContext(PackagePart part, Func<object, string, string[], object>[] customCommands, Regex varPattern, CancellationToken token,
                               int maxLoopTime, int defaultCommandTimeout, Func<XDocument, ImageInfo> chartOperation)
            {
                _part = part;
                Uri = part.Uri;
                Stream = part.GetStream(FileMode.Open, FileAccess.ReadWrite);
                Package = System.IO.Packaging.Package.Open(Stream, FileMode.OpenOrCreate);
                Rewriter = new TemplateRenderer(Package, customCommands, varPattern, token, maxLoopTime, defaultCommandTimeout, chartOperation, ChangeLog.EmptyNode, false, Options.Default);
            }
        }
    }
}
