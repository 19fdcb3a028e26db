/*
 * Resizes the regions bound to the given tags. Options, the tag map and every fragment writer are
 * resized first. If sections then remain, they are grouped by document part and by table link, and
 * one path is chosen. When a split is needed, each section gets a numbered suffix. Attributed
 * cells go to layer processing. Marked cells build one range group per part. Otherwise, when every
 * section is paired, chunks or range results are built per owning part. The shared counter and
 * TotalTags carry state between calls.
 */
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
namespace Templating {
internal sealed partial class TemplateRenderer:ELVIVEX.Templater.ITemplater {
public bool Resize(IEnumerable<string> tags,int count) {
// Null tags or a negative count return false before any state changes.
if(tags==null||count<0)
return false;
// Cancellation is checked before anything is mutated.
CancelToken.ThrowIfCancellationRequested();
Options.Resize(tags,count);
TagHelper.TakeTags(tags,TagMap,count==0,Sections);
bool resized=false;
// Every writer is resized with no early exit, and resized records whether any of them reported a
// change.
for(int index=0;index<Fragments.Length;index++) {
if(Fragments[index].Writer.Resize(tags,count))
resized=true;
}
var sections=
Sections;
// With no sections, the result reflects only the writers.
if(sections.Count==0)
return resized;
bool hasCells=CollectCells(tags,sections,count==0?-1:0);
if(count>1)
TagHelper.CheckPositions(MaxDepth,sections);
var parts=PackageHelper.ToDistinctSet(sections,
m=>GetDocPart(m));
var links=PackageHelper.ToDistinctSet(sections,
m=>GetTable(m));
bool marked=HasMarkedCell(sections);
bool attributed=HasAttributedCell(sections),
split=!attributed&&(hasCells||parts.Count>1||links.Count>1||marked);
if(split&&count>0) {
// Post-incrementing counter gives each splitting call a different suffix number.
var suffix=Suffix+(counter++);
foreach(var section in sections)
section.AppendSegment(suffix,TagMap[section.Source.Extra]);
// A count of 1 stops here once suffixes are appended, so no range work is done.
if(count==1)
return true;
}
if(count==0) {
// Tags are rebuilt only when the tag map size differs from the recorded TotalTags or a writer
// changed.
if(TotalTags!=TagMap.Count||resized) {
TotalTags=TagMap.Count;
foreach(var tag in tags)
RebuildTags(tag,0);
}
}
// The set removes duplicate source extras, so three sections sharing two Extra values yield two
// names.
var names=new HashSet<string>();
foreach(var section in sections)
names.Add(section.Source.Extra);
if(attributed&&count>1) {
ProcessLayer(count,names,parts);
return true;
}
var pairs=sections.
Select(z=>PairPartWithCell(z)).
Where(aa=>HasPairedCell(aa)).
ToList();
if(!attributed) {
if(marked) {
var groups=new List<PartGroup>(parts.Count);
var partMatcher=new PackagePartMatcher();
foreach(var part in parts) {
partMatcher.Part=part;
// With a single part, the full lists are reused without filtering.
var partSections=parts.Count==1?sections:sections.
FindAll(partMatcher.MatchesPart);
var partPairs=parts.Count==1?pairs:pairs.
FindAll(partMatcher.MatchesPartPair);
int firstColumn=partPairs.
Min(pair=>GetPairedColumn(pair)),
lastColumn=partPairs.
Max(pair=>GetPairedColumnAlt(pair)),
firstRow=partPairs.
Min(pair=>GetPairedRow(pair)),
lastRow=partPairs.
Max(pair=>GetPairedRowAlt(pair));
groups.Add(BuildRangeResult(count,partMatcher.Part,partSections,firstColumn,
lastColumn,firstRow,lastRow));
}
ApplyTagValues(groups,names,count,split);
return true;
}
}
// This path runs only when every section produced a paired cell.
if(!attributed&&pairs.Count==sections.Count) {
var results=new List<PartGroup>(parts.Count+links.Count);
var ownerMatcher=new PartOwnerMatcher();
foreach(var part in parts) {
ownerMatcher.Part=part;
var binding=
new PartBinding();
binding.Owner=ownerMatcher;
var ownerSections=parts.Count==1?sections:sections.
FindAll(ownerMatcher.MatchesPart);
// For an owner whose sections all have cell values, chunks are built per link targeting this part,
// spanning the min to max cell rows, and no range is built.
if(ownerSections.TrueForAll(HasCellValue)) {
var scope=new OwnerPairScope();
scope.Source=binding;
scope.Owner=ownerMatcher;
foreach(var link in links) {
scope.Target=link;
if(scope.Target.TargetPart==ownerMatcher.Part) {
var tableSections=links.Count==1?ownerSections:ownerSections.
FindAll(scope.MatchesTable);
if(tableSections.Count!=0) {
int firstRow=tableSections.
Min(section=>GetCellRow(section)),
lastRow=tableSections.
Max(section=>GetCellRowValue(section));
var range=new RangeReference(scope.Target.
TargetPart,
scope.Target.Relations.GetStartCell(),firstRow,
scope.Target.Relations.GetEndCell(),lastRow);
SheetBuilder.SheetChunk[]chunks=
Binder.BuildChunks(tableSections,count,range,
scope.Target,DefaultParts,
DefaultParts);
results.Add(new PartGroup(
ownerMatcher.Part,chunks));
}
}
}
continue;
}
var ownerPairs=parts.Count==1?pairs:pairs.
FindAll(ownerMatcher.MatchesPartPair);
int firstColumn=ownerPairs.
Min(pair=>GetPairedColumnOrder(pair)),
lastColumn=ownerPairs.
Max(pair=>GetPairedColumnRank(pair)),
minRow=ownerPairs.
Min(pair=>GetPairedRowOrder(pair)),
maxRow=ownerPairs.
Max(pair=>GetPairedRowRank(pair));
binding.Target=
new RangeReference(ownerMatcher.Part,
RangeReference.ColumnNameAt(firstColumn),minRow,RangeReference.ColumnNameAt(lastColumn),
maxRow);
if(!ownerSections.Exists(binding.IsUnmatched)) {
if(count!=1)
results.Add(BuildLayerResult(count,ownerSections,ownerMatcher.Part,minRow,maxRow));
}
else {
// With one part this is the name count; otherwise it is the number of distinct cell texts among
// the owner's sections.
var keyCount=parts.Count==1?
names.Count:ownerSections.
Select(avi=>GetCellText(avi)).
Distinct().
Count();
RangeReference bestRange=null;
int bestSize=int.MaxValue;
foreach(var section in ownerSections) {
if(section.TableNode!=null&&section.TableNode.Tables!=null) {
var itemMatcher=new ItemPartMatcher();
itemMatcher.Source=binding;
itemMatcher.Owner=ownerMatcher;
foreach(var fragment in section.TableNode.Tables) {
itemMatcher.Item=fragment;
var seen=fragment.SeenKeys.Count;
// A table qualifies if it is unlinked with exactly keyCount seen keys, or has one extra key that
// is ".p".
if(
(!fragment.IsLinked&&seen==keyCount)||
(seen-1==keyCount&&
fragment.SeenKeys.Contains(".p"))) {
int size;
// Size is computed only after every pair matches, so the smallest table wins; 3 columns by 4 rows
// (12) beats 4 by 5 (20).
if(ownerPairs.TrueForAll(itemMatcher.MatchesCell)&&(size=fragment.Target.ColumnSpan()*
fragment.Target.RowCount())<bestSize) {
bestSize=size;
bestRange=fragment.Target;
}
}
}
}
}
CollectDependencies(count,ownerSections,ownerMatcher.Part,results,binding.Target,keyCount,
bestRange);
}
}
if(count!=1)
ApplyTagValues(results,names,count,split);
}
else if(count!=1)
ProcessLayer(count,names,parts);
return true;
}
}
}
