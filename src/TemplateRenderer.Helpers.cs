/*
 * Provides the small typed selectors, predicates and forwarding helpers that TemplateRenderer
 * hands to LINQ queries and List-style Find calls, plus several nested holder types. The static
 * selectors project document part writers, segment entries, part/index pairs and slide outputs
 * onto parts, positions, ranges or child sequences. The object-typed internal helpers each cast
 * their arguments and make one call, so callers can pass untyped values. The nested classes carry
 * state in public fields that the caller fills before binding one of their methods as a delegate,
 * such as CompareUris, IsUnvisited, SetAttributeValue or SetNamedValue. The static constructors
 * shown here call StringTable.Load and Bootstrap.Initialize, and the holder classes' parameterless
 * constructors call StartupGuard.Prepare.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Packaging;
using System.Xml;
using System.Xml.Linq;

namespace  Templating{
internal  sealed  partial class TemplateRenderer : ELVIVEX.Templater.ITemplater{
// Delegates cached on first use by TemplateRenderer.Values, and the shared instance (never set).
private static Func<object, Array> toArraySelector;
private static Func<PartBuilder.SegmentEntry, int> firstColumnKey, lastColumnKey, firstRowKey, lastRowKey;
private static Func<DocumentPartWriter, bool> isTemplateCell, isUnresolved, countPredicate;
/// <summary>
/// Same signature as PairWithRange below, which keeps both the writer and its range in one
/// CellDependency.
/// </summary>
private static Func<DocumentPartWriter, RangeReference, CellDependency<DocumentPartWriter, RangeReference>> pairSelector;
/// <summary>
/// Same shape as RangeArea below, which orders a writer/range pair by the range's column span times
/// its row count.
/// </summary>
private static Func<CellDependency<DocumentPartWriter, RangeReference>, int> pairOrderKey;
/// <summary>
/// Same shape as RangeOf below, which drops the writer and returns only the paired range.
/// </summary>
private static Func<CellDependency<DocumentPartWriter, RangeReference>, RangeReference> pairValue;
/// <summary>
/// Read only through IsInstanceNull and GetInstance.
/// </summary>
private static TemplateRenderer Instance;
/// <summary>
/// GetColumnKey and GetColumnValue both return Start, so one entry yields the same number whether
/// it is used as a key or as a value.
/// </summary>
private static int GetColumnKey(PartBuilder.SegmentEntry a)
{
return   a.Start;
}

private static int GetColumnValue(PartBuilder.SegmentEntry a)
{
return   a.Start;
}

/// <summary>
/// GetRowKey and GetRowValue go through GetRow, which casts back to SegmentEntry and returns
/// GetPosition.
/// </summary>
private static int GetRowKey(PartBuilder.SegmentEntry a)
{
return   GetRow(a);
}

private static int GetRowValue(PartBuilder.SegmentEntry a)
{
return   GetRow(a);
}

/// <summary>
/// The TableNode null check comes first, so a writer without a table node gives false instead of
/// throwing; only then is Tables tested for null.
/// </summary>
private static bool HasCellRange(DocumentPartWriter a)
{
if (a.TableNode == null)
    return   false;
return   !(a.TableNode.Tables == null);
}

private static CellDependency<DocumentPartWriter, RangeReference> PairWithRange(DocumentPartWriter a, RangeReference c)
{
return   new CellDependency<DocumentPartWriter, RangeReference>(a, c);
}

/// <summary>
/// Multiplies the paired range's column span by its row count; a range 3 columns wide and 4 rows
/// tall gives 12.
/// </summary>
private static int RangeArea(CellDependency<DocumentPartWriter, RangeReference> a)
{
return   a.paired.ColumnSpan() * a.paired.RowCount();
}

private static RangeReference RangeOf(CellDependency<DocumentPartWriter, RangeReference> a)
{
return   a.paired;
}

/// <summary>
/// Asks the writer, through ContainsSegment, whether it holds the segment named by resource string
/// 14390.
/// </summary>
private static bool HasDisplayText(DocumentPartWriter a)
{
return   HasNamedText(a, GetResourceString(14390));
}

/// <summary>
/// True only for writers on the default path that are not extended, because IsDirty reads
/// IsExtended and its result is negated here.
/// </summary>
private static bool HasDirtyValue(DocumentPartWriter a)
{
return   a.IsDefaultPath && !IsDirty(a);
}

/// <summary>
/// GetPartIndex, GetPartIndexOrder, GetPartIndexRank and GetPartIndexAlt all return the pair's int
/// and ignore the part.
/// </summary>
private static int GetPartIndex(System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> a)
{
return   a.Value;
}

private static int GetPartIndexOrder(System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> a)
{
return   a.Value;
}

private static int GetPartIndexRank(System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> a)
{
return   a.Value;
}

/// <summary>
/// A PartEntryMatcher carries the pair so that its MatchesEntry method can be bound as the
/// predicate for Parts.Find.
/// </summary>
private PartDocument FindEntryForPart(System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> a)
{
TemplateRenderer.PartEntryMatcher matcher = new TemplateRenderer.PartEntryMatcher();
matcher.Entry = a;
return   Parts.Find(new System.Predicate<PartDocument>(matcher.MatchesEntry));
}

/// <summary>
/// Looks up the document the same way through PartEntryFilter but returns the original pair
/// together with the result. The document may be null, and HasEntry screens those pairs out.
/// </summary>
private IndexedRef<System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int>, PartDocument> PairPartWithEntry(System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> a)
{
TemplateRenderer.PartEntryFilter filter = new TemplateRenderer.PartEntryFilter();
filter.Entry = a;
PartDocument document = Parts.Find(new System.Predicate<PartDocument>(filter.MatchesEntry));
return   new IndexedRef<System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int>, PartDocument>(filter.Entry, document);
}

private static bool HasEntry(IndexedRef<System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int>, PartDocument> a)
{
return   a.document != null;
}

/// <summary>
/// Dereferences a.document.Part.Uri, so this must only see pairs that passed HasEntry; the element
/// comes from Source.Indexer by that part's URI.
/// </summary>
private RefElement<IndexedRef<System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int>, PartDocument>, System.Xml.Linq.XElement> PairWithXml(IndexedRef<System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int>, PartDocument> a)
{
System.Xml.Linq.XElement element = Source.Indexer.GetElementForUri(a.document.Part.Uri);
return   new RefElement<IndexedRef<System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int>, PartDocument>, System.Xml.Linq.XElement>(a, element);
}

/// <summary>
/// XElement.Attribute returns null when the element lacks the attribute named by resource string
/// 18410, so the pair's attribute may be null.
/// </summary>
private static RefAttribute<RefElement<IndexedRef<System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int>, PartDocument>, System.Xml.Linq.XElement>, System.Xml.Linq.XAttribute> PairWithRelationshipId(RefElement<IndexedRef<System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int>, PartDocument>, System.Xml.Linq.XElement> a)
{
System.Xml.Linq.XAttribute attribute = a.element.Attribute((System.Xml.Linq.XName)StringTable.jbq(18410));
return   new RefAttribute<RefElement<IndexedRef<System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int>, PartDocument>, System.Xml.Linq.XElement>, System.Xml.Linq.XAttribute>(a, attribute);
}

/// <summary>
/// A missing attribute counts as true. Otherwise the result is false only when the value equals
/// resource string 10584 or 46684 exactly, since != on strings is an ordinal comparison.
/// </summary>
private static bool IsExternalRelationship(RefAttribute<RefElement<IndexedRef<System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int>, PartDocument>, System.Xml.Linq.XElement>, System.Xml.Linq.XAttribute> a)
{
if (a.attribute == null)
    return   true;
return   a.attribute.Value != StringTable.jbq(10584) && a.attribute.Value != StringTable.jbq(46684);
}

private static System.Xml.Linq.XAttribute GetRelationshipAttribute(RefAttribute<RefElement<IndexedRef<System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int>, PartDocument>, System.Xml.Linq.XElement>, System.Xml.Linq.XAttribute> a)
{
return   a.attribute;
}

/// <summary>
/// These slide-output selectors go by property, not by their own names: GetImageParts returns
/// LinkParts, GetFontParts ChartParts, GetStyleParts EmbeddedParts, GetThemeParts CommentParts and
/// GetMediaParts NotesParts. GetItemBlocks and GetBlockPart reach each image record's part.
/// </summary>
private static System.IO.Packaging.PackagePart GetPartOfItem(ImagePackageWriter.SlideOutput a)
{
return   a.Part;
}

private static System.Collections.Generic.IEnumerable<PartLinkSet.RelinkResult> GetItemBlocks(ImagePackageWriter.SlideOutput a)
{
return   a.ImageRecords;
}

private static System.IO.Packaging.PackagePart GetBlockPart(PartLinkSet.RelinkResult a)
{
return   a.Part;
}

private static System.Collections.Generic.IEnumerable<System.IO.Packaging.PackagePart> GetSharedParts(ImagePackageWriter.SlideOutput a)
{
return   a.ShapeParts;
}

private static System.Collections.Generic.IEnumerable<System.IO.Packaging.PackagePart> GetImageParts(ImagePackageWriter.SlideOutput a)
{
return   a.LinkParts;
}

private static System.Collections.Generic.IEnumerable<System.IO.Packaging.PackagePart> GetFontParts(ImagePackageWriter.SlideOutput a)
{
return   a.ChartParts;
}

private static System.Collections.Generic.IEnumerable<System.IO.Packaging.PackagePart> GetStyleParts(ImagePackageWriter.SlideOutput a)
{
return   a.EmbeddedParts;
}

private static System.Collections.Generic.IEnumerable<System.IO.Packaging.PackagePart> GetThemeParts(ImagePackageWriter.SlideOutput a)
{
return   a.CommentParts;
}

private static System.Collections.Generic.IEnumerable<System.IO.Packaging.PackagePart> GetMediaParts(ImagePackageWriter.SlideOutput a)
{
return   a.NotesParts;
}

/// <summary>
/// Same two-step test as HasCellRange: a null TableNode gives false before Tables is read.
/// </summary>
private static bool HasTableBody(DocumentPartWriter a)
{
if (a.TableNode == null)
    return   false;
return   !(a.TableNode.Tables == null);
}

/// <summary>
/// Shaped as a result selector taking the writer and one of its fragments; it keeps only the
/// fragment.
/// </summary>
private static XmlFragment KeepCell(DocumentPartWriter a, XmlFragment c)
{
return   c;
}

/// <summary>
/// Unlike HasTableBody, this reads TableNode.Tables directly, so the writer must already have a
/// table node. HasCellList below has the same precondition.
/// </summary>
private static bool HasCellItems(DocumentPartWriter a)
{
return   !(a.TableNode.Tables == null);
}

/// <summary>
/// Returns TableNode.Tables as the fragment sequence, so it should follow HasCellItems or
/// HasCellList, because Tables can be null.
/// </summary>
private static System.Collections.Generic.IEnumerable<XmlFragment> GetCellItems(DocumentPartWriter a)
{
return   a.TableNode.Tables;
}

/// <summary>
/// Keeps the writer alongside each fragment so that later steps still know which writer owns the
/// cell.
/// </summary>
private static CellDependency<DocumentPartWriter, XmlFragment> PairWithCell(DocumentPartWriter a, XmlFragment c)
{
return   new CellDependency<DocumentPartWriter, XmlFragment>(a, c);
}

private static XmlFragment GetPairedCell(CellDependency<DocumentPartWriter, XmlFragment> a)
{
return   a.paired;
}

private static bool HasCellList(DocumentPartWriter a)
{
return   !(a.TableNode.Tables == null);
}

private static XmlFragment KeepCellItem(DocumentPartWriter a, XmlFragment c)
{
return   c;
}

/// <summary>
/// Returns the writer's Package property, which is typed as a PackagePart.
/// </summary>
private static System.IO.Packaging.PackagePart GetDocPart(DocumentPartWriter a)
{
return   a.Package;
}

/// <summary>
/// Typed form of GetTableObject; both call Table() on the writer.
/// </summary>
private static PartLinkSet GetTable(DocumentPartWriter a)
{
return   a.Table();
}

/// <summary>
/// Pairs the writer's part with its TableNode, which may be null; HasPairedCell must pass before
/// any of the column or row selectors below dereference cell.
/// </summary>
private static Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> PairPartWithCell(DocumentPartWriter a)
{
return   new Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry>(a.Package, a.TableNode);
}

private static bool HasPairedCell(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   !(a.cell == null);
}

/// <summary>
/// All GetPairedColumn* variants return cell.Start and all GetPairedRow* variants return
/// cell.GetPosition, so interchanging them gives the same ordering.
/// </summary>
private static int GetPairedColumn(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.Start;
}

private static int GetPairedColumnAlt(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.Start;
}

private static int GetPairedRow(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.GetPosition();
}

private static int GetPairedRowAlt(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.GetPosition();
}

/// <summary>
/// Calls Table() on each test; GetCellTable calls it again to get the value.
/// </summary>
private static bool HasCellValue(DocumentPartWriter a)
{
return   !(GetTableObject(a) == null);
}

/// <summary>
/// GetCellRow goes through GetRow, while GetCellRowValue calls GetPosition directly; both give the
/// same number and both need a non-null TableNode.
/// </summary>
private static int GetCellRow(DocumentPartWriter a)
{
return   GetRow(a.TableNode);
}

private static int GetCellRowValue(DocumentPartWriter a)
{
return   a.TableNode.GetPosition();
}

private static int GetPairedColumnOrder(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.Start;
}

private static int GetPairedColumnRank(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.Start;
}

private static int GetPairedRowOrder(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.GetPosition();
}

private static int GetPairedRowRank(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.GetPosition();
}

/// <summary>
/// Reads Extra from the writer's Source. GetTableText reads the same property after casting Source
/// to TemplateTag, and that cast throws InvalidCastException if Source is some other type.
/// </summary>
private static string GetCellText(DocumentPartWriter a)
{
return   a.Source.Extra;
}

private static System.IO.Packaging.PackagePart GetCellPart(DocumentPartWriter a)
{
return   a.Package;
}

/// <summary>
/// A null from Table() casts to null here rather than throwing.
/// </summary>
private static PartLinkSet GetCellTable(DocumentPartWriter a)
{
return   (PartLinkSet)GetTableObject(a);
}

/// <summary>
/// Same pairing as PairPartWithCell and guarded the same way by HasPairedCellAlt.
/// </summary>
private static Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> PairCellPart(DocumentPartWriter a)
{
return   new Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry>(a.Package, a.TableNode);
}

private static bool HasPairedCellAlt(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   !(a.cell == null);
}

private static int GetPairedColumnSecond(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.Start;
}

private static int GetPairedColumnThird(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.Start;
}

private static int GetPairedRowSecond(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.GetPosition();
}

private static int GetPairedRowThird(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.GetPosition();
}

/// <summary>
/// Tests TableNode.Part for null, so TableNode itself must not be null.
/// </summary>
private static bool HasCellFormula(DocumentPartWriter a)
{
return   !(a.TableNode.Part == null);
}

private static int GetCellRowAlt(DocumentPartWriter a)
{
return   GetRow(a.TableNode);
}

private static int GetCellRowOther(DocumentPartWriter a)
{
return   GetRow(a.TableNode);
}

private static int GetPairedColumnFourth(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.Start;
}

private static int GetPairedColumnFifth(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.Start;
}

private static int GetPairedRowFourth(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.GetPosition();
}

private static int GetPairedRowFifth(Pair<System.IO.Packaging.PackagePart, PartBuilder.SegmentEntry> a)
{
return   a.cell.GetPosition();
}

private static string GetTableText(DocumentPartWriter a)
{
return   ((TemplateTag)GetCellObject(a)).Extra;
}

/// <summary>
/// Together with GetBlockItems this flattens in two steps, from a part group to its chunks and from
/// each chunk to its entries.
/// </summary>
private static System.Collections.Generic.IEnumerable<SheetBuilder.SheetChunk> GetGroupBlocks(TemplateRenderer.PartGroup a)
{
return   a.Blocks;
}

private static System.Collections.Generic.IEnumerable<PartBuilder.SegmentEntry> GetBlockItems(SheetBuilder.SheetChunk a)
{
return   a.Entries;
}

private static int GetPartIndexAlt(System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> a)
{
return   a.Value;
}

/// <summary>
/// Same lookup as FindEntryForPart, except the predicate comes from a PartKeyFilter.
/// </summary>
private PartDocument FindEntryForPartAlt(System.Collections.Generic.KeyValuePair<System.IO.Packaging.PackagePart, int> a)
{
TemplateRenderer.PartKeyFilter filter = new TemplateRenderer.PartKeyFilter();
filter.Entry = a;
return   Parts.Find(new System.Predicate<PartDocument>(filter.MatchesEntry));
}

/// <summary>
/// Mirrors the earlier slide-output selectors one for one, with the same property mapping.
/// </summary>
private static System.IO.Packaging.PackagePart GetPackagePart(ImagePackageWriter.SlideOutput a)
{
return   a.Part;
}

private static System.Collections.Generic.IEnumerable<PartLinkSet.RelinkResult> GetPackageBlocks(ImagePackageWriter.SlideOutput a)
{
return   a.ImageRecords;
}

private static System.IO.Packaging.PackagePart GetPackageBlockPart(PartLinkSet.RelinkResult a)
{
return   a.Part;
}

private static System.Collections.Generic.IEnumerable<System.IO.Packaging.PackagePart> GetPackageSharedParts(ImagePackageWriter.SlideOutput a)
{
return   a.ShapeParts;
}

private static System.Collections.Generic.IEnumerable<System.IO.Packaging.PackagePart> GetPackageImageParts(ImagePackageWriter.SlideOutput a)
{
return   a.LinkParts;
}

private static System.Collections.Generic.IEnumerable<System.IO.Packaging.PackagePart> GetPackageFontParts(ImagePackageWriter.SlideOutput a)
{
return   a.ChartParts;
}

private static System.Collections.Generic.IEnumerable<System.IO.Packaging.PackagePart> GetPackageStyleParts(ImagePackageWriter.SlideOutput a)
{
return   a.EmbeddedParts;
}

private static System.Collections.Generic.IEnumerable<System.IO.Packaging.PackagePart> GetPackageThemeParts(ImagePackageWriter.SlideOutput a)
{
return   a.CommentParts;
}

private static System.Collections.Generic.IEnumerable<System.IO.Packaging.PackagePart> GetPackageMediaParts(ImagePackageWriter.SlideOutput a)
{
return   a.NotesParts;
}

internal static bool IsInstanceNull()
{
return   Instance == null;
}

internal static TemplateRenderer GetInstance()
{
return   Instance;
}

/// <summary>
/// Each object-typed helper from here on casts its arguments to one concrete type and makes a
/// single call. A wrong type throws InvalidCastException, and a null receiver throws
/// NullReferenceException at that call.
/// </summary>
internal static object GetPackageIndex(object a)
{
return   ((ImagePackageWriter)a).BaseUri();
}

internal static void InitializeList(object a)
{
(   (SlidingBuffer<DocumentPartWriter>)a).Initialize();
}

/// <summary>
/// Counts the keys of a dictionary from strings to writer buffers.
/// </summary>
internal static int GetDictionaryCount(object a)
{
return (   (System.Collections.Generic.Dictionary<string, SlidingBuffer<DocumentPartWriter>>)a).Count;
}

internal static bool MoveNextEnumerator(object a)
{
return   ((System.Collections.IEnumerator)a).MoveNext();
}

/// <summary>
/// List.ToArray returns a new array, so later changes to the list do not show in the result.
/// </summary>
internal static object ToArrayOfStrings(object a)
{
return (   (System.Collections.Generic.List<string>)a).ToArray();
}

internal static bool IsEntryEmittable(object a, object c, bool f)
{
return   ((PartBuilder)a).IsEmittable((PartBuilder.SegmentEntry)c, f);
}

internal static object ResolveEntryValue(object a, object c)
{
return   ((SharedStringTable)a).ResolveCellValue((PartBuilder.SegmentEntry)c);
}

internal static object GetWeakTarget(object a)
{
return   ((RelationshipCache.Relationship)a).Target;
}

internal static object GetResourceString(int a)
{
return   StringTable.jbq(a);
}

internal static object ReplaceText(object a, object c, object f)
{
return   ((string)a).Replace((string)c, (string)f);
}

internal static object GetEditText(object a)
{
return   ((PartSynchronizer.SyncEntry)a).GetText();
}

internal static object GetAttributeValue(object a)
{
return   ((System.Xml.Linq.XAttribute)a).Value;
}

/// <summary>
/// Calls IsLaterThan rather than any equality check, so the result depends on argument order.
/// </summary>
internal static bool IsSameCell(object a, object c)
{
return   ((DocumentPartWriter)a).IsLaterThan((DocumentPartWriter)c);
}

internal static object GetCellObject(object a)
{
return   ((DocumentPartWriter)a).Source;
}

/// <summary>
/// String == compares values ordinally and is true when both are null.
/// </summary>
internal static bool EqualsText(object a, object c)
{
return   (string)a == (string)c;
}

/// <summary>
/// Returns the buffer's Available() count.
/// </summary>
internal static int GetListCount(object a)
{
return   ((SlidingBuffer<DocumentPartWriter>)a).Available();
}

internal static int GetIndexOfName(object a, object c)
{
return   ((TemplateDocument)a).GetGroupIndex((string)c);
}

internal static int GetCountOfNames(object a)
{
return   ((TemplateDocument)a).TagCount();
}

internal static bool ReplaceValue(object a, object c, object f)
{
return   ((TemplateDocument)a).Replace((string)c, f);
}

internal static void ReplaceAt(object a, object c, int f, object h)
{
(   (ITemplate)a).Replace((string)c, f, h);
}

/// <summary>
/// Forwards the count to DiscardRange on the buffer.
/// </summary>
internal static void ResizeList(object a, int c)
{
(   (SlidingBuffer<DocumentPartWriter>)a).DiscardRange(c);
}

internal static object GetCellValue(object a)
{
return   ((DocumentPartWriter)a).Label;
}

/// <summary>
/// Forwards to ReplaceRepeated and returns its int.
/// </summary>
internal static int FindPosition(object a, object c, int f, object h, int i)
{
return   ((TemplateDocument)a).ReplaceRepeated((string)c, f, h, i);
}

internal static object GetFileName(object a)
{
return   PackageHelper.FromDbValue(a);
}

internal static void SetXmlElements(object a, object c)
{
(   (DocumentPartWriter)a).ReplaceContent((System.Xml.Linq.XElement[])c);
}

internal static void SetImageInfo(object a, object c, object f)
{
(   (DocumentPartWriter)a).AddImage((ELVIVEX.Templater.ImageInfo)c, (ImagePackageWriter)f);
}

internal static int GetArrayRank(object a)
{
return   ((System.Array)a).Rank;
}

internal static object GetListItem(object a, int c)
{
return   ((System.Collections.IList)a)[c];
}

internal static void SetCellValue(object a, object c)
{
(   (DocumentPartWriter)a).Dispatch(c);
}

internal static object GetLocation(object a)
{
return   ((PartBuilder.SegmentEntry)a).Location();
}

internal static object GetCellRange(object a)
{
return   ((DocumentPartWriter)a).GetDocument();
}

/// <summary>
/// Looks up an index entry from a range and an XDocument through PartIndex.FindEntry.
/// </summary>
internal static object RenderDocument(object a, object c, object f)
{
return   ((PartIndex)a).FindEntry((RangeReference)c, (System.Xml.Linq.XDocument)f);
}

/// <summary>
/// SetSize calls ResizeBy with both numbers, and SetWidth below calls MoveBy with one.
/// </summary>
internal static void SetSize(object a, int c, int f)
{
(   (RangeReference)a).ResizeBy(c, f);
}

internal static void FinishBlock(object a)
{
(   (PartIndex.IndexEntry)a).Refresh();
}

internal static void SetWidth(object a, int c)
{
(   (RangeReference)a).MoveBy(c);
}

/// <summary>
/// An index outside the string throws IndexOutOfRangeException.
/// </summary>
internal static char GetCharAt(object a, int c)
{
return   ((string)a)[c];
}

internal static int GetTextLength(object a)
{
return   ((string)a).Length;
}

/// <summary>
/// Start and length must stay inside the string; "abcdef" with 2 and 3 gives "cde".
/// </summary>
internal static object GetSubstring(object a, int c, int f)
{
return   ((string)a).Substring(c, f);
}

internal static object GetFieldValue(object a, object c)
{
return   ((PackageIndexer)a).GetPartByTarget((string)c);
}

internal static void CloseDocument(object a)
{
(   (PartIndex)a).WriteCounts();
}

/// <summary>
/// Runs RunTemplating on the given renderer with the flag.
/// </summary>
internal static void SetFlag(object a, bool c)
{
(   (TemplateRenderer)a).RunTemplating(c);
}

internal static void CommitChanges(object a)
{
(   (SourceElement)a).InvokeCompletionHandler();
}

internal static object GetCellName(object a)
{
return   ((DocumentPartWriter)a).Name;
}

/// <summary>
/// ClearSheet calls ResetHyperlinks and ClearRows calls ResetBookmarks on the indexer.
/// </summary>
internal static void ClearSheet(object a)
{
(   (PackageIndexer)a).ResetHyperlinks();
}

internal static void ClearRows(object a)
{
(   (PackageIndexer)a).ResetBookmarks();
}

internal static void FlushBlock(object a)
{
(   (SheetBuilder)a).CommitAll();
}

internal static void ClearEntries(object a)
{
(   (System.Collections.Generic.List<PartDocument>)a).Clear();
}

internal static int GetRow(object a)
{
return   ((PartBuilder.SegmentEntry)a).GetPosition();
}

internal static bool HasNamedText(object a, object c)
{
return   ((DocumentPartWriter)a).ContainsSegment((string)c);
}

internal static bool IsDirty(object a)
{
return   ((DocumentPartWriter)a).IsExtended;
}

internal static object GetTableObject(object a)
{
return   ((DocumentPartWriter)a).Table();
}

internal static void ResetState()
{
StringTable.Load();
}

internal static void InitializeResources()
{
Bootstrap.Initialize();
}

/// <summary>
/// RuntimeHelpers.InitializeArray copies the field's static data into the array, so the array's
/// element type and length must match that data.
/// </summary>
internal static void InitializeArrayData(object a, System.RuntimeFieldHandle c)
{
System.Runtime.CompilerServices.RuntimeHelpers.InitializeArray((System.Array)a, c);
}

/// <summary>
/// Groups one package part with its sheet chunks; both readonly fields are set only by the
/// constructor.
/// </summary>
private  struct PartGroup{
public readonly   System.IO.Packaging.PackagePart Part;



public readonly   SheetBuilder.SheetChunk[] Blocks;

public PartGroup(System.IO.Packaging.PackagePart part, SheetBuilder.SheetChunk[] blocks)
{
Part = part;
Blocks = blocks;
}

/// <summary>
/// Loads the string table before Bootstrap.Initialize runs.
/// </summary>
static PartGroup()
{
ResetCache();
Bootstrap.Initialize();
}

internal static void InitializeGroup()
{
StartupGuard.Prepare();
}

internal static void ResetCache()
{
StringTable.Load();
}
}
/// <summary>
/// Requires sheet to be set before CompareUris is bound as a comparison.
/// </summary>
private  sealed class PartUriComparer{
public   PackageIndexer sheet;

public PartUriComparer()
{
StartupGuard.Prepare();
}

/// <summary>
/// Subtracts the right part's id position from the left one's, both from sheet.IndexOfId. If the
/// left id sits at index 5 and the right at 2, the result is 3 and the left document sorts after
/// the right.
/// </summary>
public int CompareUris(PartDocument l, PartDocument r)
{
return   sheet.IndexOfId((string)GetUriKey(sheet, GetPartUri(l.Part))) - GetUriIndex(sheet, GetUriKey(sheet, r.Part.Uri));
}

static PartUriComparer()
{
ResetComparer();
Bootstrap.Initialize();
}

internal static object GetPartUri(object a)
{
return   ((System.IO.Packaging.PackagePart)a).Uri;
}

internal static object GetUriKey(object a, object c)
{
return   ((PackageIndexer)a).GetIdForUri((System.Uri)c);
}

internal static int GetUriIndex(object a, object c)
{
return   ((PackageIndexer)a).IndexOfId((string)c);
}

internal static void ResetComparer()
{
StringTable.Load();
}
}
/// <summary>
/// The caller fills visited before IsUnvisited is used as a predicate.
/// </summary>
private  sealed class VisitedPartFilter{
public   System.Collections.Generic.HashSet<System.IO.Packaging.PackagePart> visited;

public VisitedPartFilter()
{
StartupGuard.Prepare();
}

/// <summary>
/// A template that references any part in visited is rejected at once. Otherwise it passes only
/// when HasOverrideValue is false.
/// </summary>
public bool IsUnvisited(FieldTemplate f)
{
if (f.ReferencesAny(visited))
    return   false;
return   !IsNotSkipped(f);
}

static VisitedPartFilter()
{
ResetFilter();
Bootstrap.Initialize();
}

internal static bool IsNotSkipped(object a)
{
return   ((FieldTemplate)a).HasOverrideValue();
}

internal static void ResetFilter()
{
StringTable.Load();
}
}
/// <summary>
/// Before SetAttributeValue runs, the caller sets sheet, attribute, context and, optionally,
/// sourceAttribute.
/// </summary>
private  sealed class AttributeValueSetter{
public   PackageIndexer sheet;


public   System.Xml.Linq.XAttribute attribute;


public   System.Xml.Linq.XAttribute sourceAttribute;


public   TemplateRenderer context;

public AttributeValueSetter()
{
InitializeSetter();
}

/// <summary>
/// Reads the template text from sourceAttribute when it is set, else from attribute, and rejects a
/// value containing any of the Separators characters.
/// </summary>
public void SetAttributeValue(object v)
{
string text = (string)GetAttributeText(sourceAttribute != null ? sourceAttribute : attribute);
string value = v.ToString();
if (FindAnyIndex(value, TemplateRenderer.Separators) != -1)
    throw new System.ArgumentException((string)ConcatText(GetResourceText(50518), value));
int prefixEnd = IndexOfText(text, GetResourceText(8), System.StringComparison.Ordinal);
int altPrefixEnd = IndexOfText(text, GetResourceText(16), System.StringComparison.Ordinal);
int suffixStart = text.IndexOf(StringTable.jbq(50662), System.StringComparison.Ordinal);
int altSuffixStart = IndexOfText(text, GetResourceText(50670), System.StringComparison.Ordinal);
string name;
// With both primary markers found, the text up to prefixEnd, then the value, then the text from
// suffixStart + 2 are joined. With prefixEnd 3, suffixStart 8 and value "Q1", characters 0 to 2
// are kept, then "Q1", then characters from 10 on. Otherwise the alternate markers are used, and a
// missing alternate prefix makes Substring throw ArgumentOutOfRangeException.
if (prefixEnd != -1 && suffixStart != -1)
    name = string.Concat(text.Substring(0, prefixEnd), value, (string)SubstringFrom(text, suffixStart + 2));
else
    name = string.Concat(text.Substring(0, altPrefixEnd), value, (string)SubstringFrom(text, altSuffixStart + 2));
// The name can be empty only when the kept prefix, the value and the tail are all empty.
if (name.Length == 0)
    throw new System.ArgumentException((string)GetResourceText(50678));
// Uniqueness is checked against the ids from GetChildIds ignoring letter case, as sheet names are
// compared.
if (sheet.GetChildIds().Contains(name, System.StringComparer.OrdinalIgnoreCase))
    throw new System.ArgumentException(string.Concat(StringTable.jbq(50786), name));
// A 31-character name passes, and 32 characters throws.
if (GetTextLength(name) > 31)
    throw new System.ArgumentException((string)ConcatText(StringTable.jbq(50966), name));
// The old value is read before the attribute is overwritten, so the two rename calls receive both
// the old and the new name.
string oldName = attribute.Value;
SetAttributeText(attribute, name);
SetSheetValue(sheet, oldName, name);
SetContextValue(context.Binder, oldName, name);
}

/// <summary>
/// Removes only sourceAttribute from its element; attribute stays in place.
/// </summary>
public void RemoveAttributes()
{
if (sourceAttribute != null)
    sourceAttribute.Remove();
}

static AttributeValueSetter()
{
StringTable.Load();
ResetSetter();
}

internal static void InitializeSetter()
{
StartupGuard.Prepare();
}

internal static object GetAttributeText(object a)
{
return   ((System.Xml.Linq.XAttribute)a).Value;
}

internal static int FindAnyIndex(object a, object c)
{
return   ((string)a).IndexOfAny((char[])c);
}

internal static object GetResourceText(int a)
{
return   StringTable.jbq(a);
}

internal static object ConcatText(object a, object c)
{
return   string.Concat((string)a, (string)c);
}

internal static int IndexOfText(object a, object c, System.StringComparison f)
{
return   ((string)a).IndexOf((string)c, f);
}

internal static object SubstringFrom(object a, int c)
{
return   ((string)a).Substring(c);
}

internal static int GetTextLength(object a)
{
return   ((string)a).Length;
}

internal static void SetAttributeText(object a, object c)
{
(   (System.Xml.Linq.XAttribute)a).Value = (string)c;
}

internal static void SetSheetValue(object a, object c, object f)
{
(   (PackageIndexer)a).RenameReferences((string)c, (string)f);
}

internal static void SetContextValue(object a, object c, object f)
{
(   (SheetBuilder)a).RenameAll((string)c, (string)f);
}

internal static void ResetSetter()
{
Bootstrap.Initialize();
}
}
/// <summary>
/// target must be set first; SetText calls ToString on its argument, so a null argument throws.
/// </summary>
private  sealed class ElementState{
public   PartBuilder.EntryReference target;

public ElementState()
{
InitializeSetter();
}

public void SetText(object v)
{
SetTextValue(target, v.ToString());
}

static ElementState()
{
ResetSetter();
Bootstrap.Initialize();
}

internal static void InitializeSetter()
{
StartupGuard.Prepare();
}

internal static void SetTextValue(object a, object c)
{
(   (PartBuilder.EntryReference)a).Update((string)c);
}

internal static void ResetSetter()
{
StringTable.Load();
}
}
private  sealed class PartState{
/// <summary>
/// Must be set before IsAboveThreshold is used; GetLastColumn is read on every call.
/// </summary>
public   RangeReference context;

public PartState()
{
StartupGuard.Prepare();
}

/// <summary>
/// True when the entry starts after the last column of the context range, strictly greater. An entry
/// starting on the last column itself is not above.
/// </summary>
public bool IsAboveThreshold(PartBuilder.SegmentEntry it)
{
return   it.Start > context.GetLastColumn();
}

static PartState()
{
StringTable.Load();
ResetFilter();
}

internal static void ResetFilter()
{
Bootstrap.Initialize();
}
}
private  sealed class NamedValueSetter{
public   PartLinkSet table;


public   string name;

public NamedValueSetter()
{
InitializeSetter();
}

/// <summary>
/// A null value is written as an empty string, anything else as its ToString result, under the link
/// named by name.
/// </summary>
public void SetNamedValue(object value)
{
table.UpdateLink(name, value != null ? value.ToString() : string.Empty);
}

static NamedValueSetter()
{
ResetSetter();
Bootstrap.Initialize();
}

internal static void InitializeSetter()
{
StartupGuard.Prepare();
}

internal static void ResetSetter()
{
StringTable.Load();
}
}
private  sealed partial class ContextHolder{
/// <summary>
/// Holds a sync entry and its template tag side by side for a caller to fill.
/// </summary>
public   PartSynchronizer.SyncEntry Element;


public   TemplateTag Tag;
    private static TemplateRenderer.ContextHolder instance;
}}
}
