/*
 * Fills one template tag in a package part with a value, rich text or an image. The tag sits in a
 * plain element, in a SourceElement whose text holds the tag name, or in a table cell reached
 * through TableNode. Dispatch, ReplaceContent, Materialize and AddImage each fill the tag, and the
 * shared started flag lets only one of them succeed per instance. The constructor works out the
 * tag's path from an explicit path or from the owner node's aliases. AppendSegment can later add
 * or swap a trailing label pair on that path.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using ELVIVEX.Templater;

namespace Templating
{
    internal sealed partial class DocumentPartWriter : IPathItem
    {
        public readonly PackagePart Package;
        public string[] Segments;
        public readonly XElement Element;
        public readonly PartBuilder.SegmentEntry TableNode;
        public RangeReference Resolver;
        public readonly bool IsDefaultPath;
        /// <summary>
        /// Holds the path argument, or EmptyPath when there is no path and no table part. It stays
        /// null when the path comes from the owner node's aliases.
        /// </summary>
        private readonly string[] explicitPath;
        private readonly SharedStringTable sharedStrings;
        /// <summary>
        /// Only NextIndex advances it, so indexes start at 1 for each writer.
        /// </summary>
        private int counter;
        /// <summary>
        /// Set by the first Dispatch, ReplaceContent, Materialize or AddImage call. After that,
        /// every one of them throws for this writer, and IPathItem.IsSealed reports it.
        /// </summary>
        private bool started;
        /// <summary>
        /// Created only when the first handler is added, so writers without handlers allocate
        /// nothing.
        /// </summary>
        private List<Action<object>> changeHandlers;
        private static readonly string[] EmptyPath = new string[0];

        public string Name
        {
            get { return Source.Value; }
        }

        public string[] Path { get; private set; }

        public TemplateTag Source { get; private set; }

        TemplateTag IPathItem.Declaration() { return Source; }

        bool IPathItem.IsSealed() { return started; }

        public PartLinkSet Table()
        {
            // Null both when there is no table entry and when the entry has no part.
            return TableNode != null ? TableNode.Part : null;
        }

        public bool IsStarted
        {
            get { return started; }
        }

        public bool ContainsSegment(string segment)
        {
            // Only the first Arguments.Length entries of Segments are checked, not the path
            // entries that Combine adds to them.
            int count = Source.Arguments.Length;
            for (int i = 0; i < count; i++)
            {
                if (Segments[i] == segment)
                {
                    return true;
                }
            }
            return false;
        }

        public DocumentPartWriter(XElement element, PartBuilder.SegmentEntry entry, TemplateTag tag, PackagePart package, SharedStringTable strings, string[] path, RangeReference resolver)
        {
            Source = tag;
            Package = package;
            Element = element;
            TableNode = entry;
            if (path != null)
            {
                explicitPath = path;
            }
            else if (entry == null || entry.Part == null)
            {
                explicitPath = EmptyPath;
            }
            // The && binds tighter than ||, so this is true for a null path or for a one-element
            // path equal to that table string.
            IsDefaultPath = path == null || path.Length == 1 && path[0] == StringTable.jbq(3610);
            // When explicitPath is null, entry and its Part are known to be non-null here, so the
            // alias lookup can't meet a null entry.
            Path = explicitPath ?? entry.GetOwnerNode().GetAliases();
            // Only a missing or empty path records the tag's Extra key in each table fragment of
            // the entry.
            if (entry != null && (path == null || path.Length == 0) && entry.Tables != null)
            {
                XmlFragment[] tables = entry.Tables;
                for (int i = 0; i < tables.Length; i++)
                {
                    tables[i].SeenKeys.Add(tag.Extra);
                }
            }
            Segments = PackageHelper.Combine(Source.Arguments, Path);
            sharedStrings = strings;
            Resolver = resolver;
            // Paths of zero or one element can't hold the marker and label pair, so IsExtended
            // stays false and Label stays null.
            if (Path.Length <= 1)
            {
                return;
            }
            IsExtended = Segments[Segments.Length - 2] == StringTable.jbq(18814);
            Label = IsExtended ? Segments[Segments.Length - 1] : null;
        }

        public XDocument GetDocument()
        {
            if (TableNode == null)
            {
                return Element.Document;
            }
            // For a cell, the document is the owner builder's source document, not the one that
            // holds Element.
            return TableNode.GetOwnerNode().Owner.Source.Document;
        }

        public void AddChangeHandler(Action<object> handler)
        {
            if (changeHandlers == null)
            {
                changeHandlers = new List<Action<object>>(1);
            }
            changeHandlers.Add(handler);
        }

        public void Dispatch(object value)
        {
            if (started)
            {
                // Repeat calls throw before any text is touched.
                throw new ArgumentException(StringTable.jbq(18832) + Name);
            }
            // The flag is set before the lookups below, so a writer that throws here still counts
            // as started.
            started = true;
            SourceElement sourceElement = Element as SourceElement;
            if (sourceElement != null)
            {
                string text = sourceElement.Value;
                int index = text.IndexOf(Name);
                if (index == -1)
                {
                    throw new ArgumentException(StringTable.jbq(20270) + Name);
                }
                // Only the first match of Name is replaced, and a null value becomes empty. With
                // text "Total: X" and Name "X", a value of 5 gives "Total: 5".
                sourceElement.Value = text.Substring(0, index) + (value != null ? value.ToString() : string.Empty) + text.Substring(index + Name.Length);
                sourceElement.InvokeValueHandler();
            }
            else if (TableNode != null)
            {
                sharedStrings.SetCellValue(TableNode, Name, value);
            }
            else
            {
                sharedStrings.SetElementText(Element, Name, value);
            }
            if (changeHandlers == null)
            {
                return;
            }
            // Handlers get the raw value, not its string form, and run only after the document has
            // been changed.
            foreach (Action<object> handler in changeHandlers)
            {
                handler(value);
            }
        }

        public void Materialize(XDocument document, ImagePackageWriter writer)
        {
            if (started)
            {
                throw new ArgumentException(StringTable.jbq(18832) + Name);
            }
            // A root that isn't the markup element is handled as rich text by ReplaceContent,
            // which does its own started check. This is why started is set only after this branch.
            if (document.Root.Name != PackageHelper.MarkupName)
            {
                ReplaceContent(new XElement[] { document.Root });
                return;
            }
            started = true;
            SourceElement sourceElement = Element as SourceElement;
            if (TableNode == null)
            {
                throw new ArgumentException(StringTable.jbq(20312));
            }
            PartBuilder builder = TableNode.GetOwnerNode().Owner;
            List<PartRewriter> sections = builder.Sections;
            if (sourceElement != null)
            {
                // A source element can take markup only when the builder already has a section and
                // the element carries the image-related name.
                if (sections.Count == 0 || sourceElement.Name != PackageHelper.ImageRelatedName)
                {
                    throw new ArgumentException(StringTable.jbq(20312));
                }
                writer.ApplyRelationsToDocument(document, sourceElement.Source, sections[0]);
                sourceElement.SetValue(string.Empty);
                sourceElement.InvokeValueHandler();
                return;
            }
            sharedStrings.SetCellValue(TableNode, Name, string.Empty);
            // The first markup or image placed in a table without sections creates that section
            // from this part's document.
            if (sections.Count == 0)
            {
                sections.Add(writer.CreateSlideEntry(GetDocument(), Package));
            }
            PartRewriter.ShapeNode shape = writer.WriteImageFromXml(document, sections[0], TableNode.GetRange());
            if (shape == null)
            {
                return;
            }
            // The new shape is registered on the builder node for its own row and column, so it
            // can be found there later.
            PartBuilder.SegmentNode node = builder.GetOrCreateNode(shape.Position.Row, null);
            PartBuilder.SegmentEntry target = node.GetOrAddEntry(shape.Position.Column);
            target.AddRange(shape);
        }

        /// <summary>
        /// Writes XML runs as rich text in place of the tag: a new shared string for a cell, or
        /// the element's own shared-string reference otherwise. A source element takes their text.
        /// </summary>
        public void ReplaceContent(XElement[] elements)
        {
            if (Element is SourceElement)
            {
                // Dispatch does the started check and the change handlers for this case.
                Dispatch(string.Concat(elements.Select(e => e.Value)));
                return;
            }
            if (started)
            {
                throw new ArgumentException(StringTable.jbq(18832) + Name);
            }
            started = true;
            if (TableNode != null)
            {
                sharedStrings.AddNewString(TableNode, elements);
            }
            else
            {
                sharedStrings.AppendRichText(Element, elements);
            }
        }

        public bool IsLaterThan(DocumentPartWriter other)
        {
            PartBuilder.SegmentEntry otherNode = other.TableNode;
            // A writer without a table entry is never later. Any writer with one is later than a
            // writer without.
            if (TableNode == null)
            {
                return false;
            }
            if (otherNode == null)
            {
                return true;
            }
            if (TableNode.GetPosition() > otherNode.GetPosition())
            {
                return true;
            }
            if (TableNode.GetPosition() != otherNode.GetPosition())
            {
                return false;
            }
            // Positions are compared first, then Start breaks ties. With positions 3 and 3 and
            // Starts 7 and 2, this writer is later.
            return TableNode.Start > otherNode.Start;
        }

        /// <summary>
        /// Follows the same steps as Materialize, but places an ImageInfo and throws with its own
        /// message.
        /// </summary>
        public void AddImage(ImageInfo image, ImagePackageWriter writer)
        {
            if (started)
            {
                throw new ArgumentException(StringTable.jbq(18832) + Name);
            }
            started = true;
            SourceElement sourceElement = Element as SourceElement;
            if (TableNode == null)
            {
                throw new ArgumentException(StringTable.jbq(20556));
            }
            PartBuilder builder = TableNode.GetOwnerNode().Owner;
            List<PartRewriter> sections = builder.Sections;
            if (sourceElement != null)
            {
                if (sections.Count == 0 || sourceElement.Name != PackageHelper.ImageRelatedName)
                {
                    throw new ArgumentException(StringTable.jbq(20556));
                }
                writer.ApplyImageToShape(image, sourceElement.Source, sections[0]);
                sourceElement.SetValue(string.Empty);
                sourceElement.InvokeValueHandler();
                return;
            }
            sharedStrings.SetCellValue(TableNode, Name, string.Empty);
            if (sections.Count == 0)
            {
                sections.Add(writer.CreateSlideEntry(GetDocument(), Package));
            }
            PartRewriter.ShapeNode shape = writer.WriteImage(image, sections[0], TableNode.GetRange());
            if (shape == null)
            {
                return;
            }
            PartBuilder.SegmentNode node = builder.GetOrCreateNode(shape.Position.Row, null);
            PartBuilder.SegmentEntry target = node.GetOrAddEntry(shape.Position.Column);
            target.AddRange(shape);
        }

        public int NextIndex()
        {
            // Pre-increment, so the first call returns 1.
            return ++counter;
        }

        public bool IsExtended { get; private set; }

        public string Label { get; private set; }

        public void AppendSegment(string label, SlidingBuffer<DocumentPartWriter> buffer)
        {
            Label = label;
            // The label is registered in the buffer before the segments change, even when it only
            // replaces an existing label.
            buffer.AddToTag(label, this);
            if (IsExtended)
            {
                // Segments can be the same array that explicitPath and Path hold. Cloning first
                // keeps the label write from changing those arrays.
                if (Segments == explicitPath)
                {
                    Segments = (string[])Segments.Clone();
                }
                Segments[Segments.Length - 1] = label;
                return;
            }
            // Array.Resize allocates a new array, so any shared path array stays unchanged. The
            // marker and label are added as the last two entries.
            Array.Resize<string>(ref Segments, Segments.Length + 2);
            Segments[Segments.Length - 2] = StringTable.jbq(18814);
            Segments[Segments.Length - 1] = label;
            IsExtended = true;
        }

        public bool TryGetSpan(int from, int to)
        {
            // A tag that carries this segment always counts as spanning, without checking the
            // document.
            if (ContainsSegment(StringTable.jbq(20640)))
            {
                return true;
            }
            XElement container = GetDocument().Root.Element(XmlNames.Columns);
            if (container == null)
            {
                return false;
            }
            foreach (XElement item in container.Elements())
            {
                XAttribute minAttribute = item.Attribute(StringTable.jbq(14226));
                XAttribute maxAttribute = item.Attribute(StringTable.jbq(14216));
                if (minAttribute == null || maxAttribute == null)
                {
                    continue;
                }
                // The attribute values are one-based and are turned into zero-based indexes, so
                // min="3" max="5" covers 2..4.
                int min = PackageHelper.ParseDigits(minAttribute.Value) - 1;
                int max = PackageHelper.ParseDigits(maxAttribute.Value) - 1;
                // Overlap counts when from..to and min..max share at least one index, including
                // when from..to fully contains min..max.
                bool overlaps = from <= max && to >= min;
                if (!overlaps)
                {
                    // The scan stops at the first range starting past to, so it relies on the
                    // items being in ascending order. With from=2 and to=4, an item at 5..7 ends
                    // it with false.
                    if (min > to)
                    {
                        return false;
                    }
                    continue;
                }
                XAttribute flag = item.Attribute(XmlNames.XmlName23);
                // An overlapping item counts only when it has this flag with a value other than
                // the compared one. A missing flag moves on to the next item.
                if (flag != null && flag.Value != StringTable.jbq(11674))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
