using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ELVIVEX.Templater;

namespace Templating
{
    /// <summary>
    /// Line based implementation of <see cref="ITemplater"/>.
    /// </summary>
    internal sealed class TemplateDocument : ITemplater
    {
#pragma warning disable 649

        private readonly Dictionary<string, SlidingBuffer<PathSegment>> tags = new Dictionary<string, SlidingBuffer<PathSegment>>();
        private readonly string text;
        private readonly Encoding encoding;
        private readonly Func<object, string, string[], object>[] modifiers;
        private readonly Regex regex;
        private readonly CancellationToken token;
        private readonly int maxDegree;
        private readonly int largeFileSize;
        private readonly ITemplate replacer;
        private readonly List<TextTemplate> segments = new List<TextTemplate>();
        private readonly List<TemplateDocument> clones = new List<TemplateDocument>(0);
        private readonly Func<Stream> streamFactory;

        #region Large File Buffer 
        private Stream output;
        private bool largeFileMode;
        private readonly TagMatcher matcher;
        private int cloneId;
        private int boundary;
        private static readonly string[] EmptyMetadata = new string[0];
        #endregion

        #region GetMetadata Index Cache
        private string cachedTagName;
        private SlidingBuffer<PathSegment> cachedTagNode;
        #endregion

        #region Large File Buffer Objects
        private byte[] writeBuffer;
        private StringBuilder writeBuilder;
        #endregion

        #region Resize Cache
        private readonly List<PathSegment> resizeCache = new List<PathSegment>(16);
        #endregion

#pragma warning restore 649

        /// <summary>
        /// Initializes a new instance of the <see cref="TemplateDocument"/> class.
        /// </summary>
        /// <param name="template">The template to use, as a <see cref="T:System.IO.Stream"/>.</param>
        /// <param name="streamFactory">A factory for the stream the output is written to.</param>
        /// <param name="encoding">The encoding of the template file, will auto-detect if null, else use the one specified.</param>
        /// <param name="modifiers">The value modifiers, applied in order.</param>
        /// <param name="regex">The regex to use for parsing tags.</param>
        /// <param name="token">The cancellation token to stop the process at will.</param>
        /// <param name="maxDegree">The degree passed on when checking the positions of resized tags.</param>
        /// <param name="largeFileSize">The segment index past which the leading segments are written out to the stream.</param>
        /// <param name="sr">The replacer that receives the replaced values.</param>
        public TemplateDocument(Stream template, Func<Stream> streamFactory, Encoding encoding, Func<object, string, string[], object>[] modifiers, Regex regex, CancellationToken token, int maxDegree, int largeFileSize, ITemplate sr)
        {
            var reader = encoding == null ? new StreamReader(template) : new StreamReader(template, encoding);
            text = reader.ReadToEnd();
            // CurrentEncoding only holds the detected encoding after a read, so this has to run
            // after ReadToEnd.
            this.encoding = reader.CurrentEncoding ?? Encoding.UTF8;
            this.streamFactory = streamFactory;
            this.modifiers = modifiers;
            this.regex = regex;
            this.token = token;
            this.maxDegree = maxDegree;
            this.largeFileSize = largeFileSize;
            replacer = sr;
            matcher = new TagMatcher(this);
            Parse();
            // This is set after Parse, and only the public constructor sets it, so clones never
            // write early to the stream.
            largeFileMode = largeFileSize > 0 && largeFileSize < Int32.MaxValue;
        }

        private TemplateDocument(string file, TemplateDocument parent)
        {
            text = file;
            token = parent.token;
            regex = parent.regex;
            maxDegree = parent.maxDegree;
            streamFactory = parent.streamFactory;
            encoding = parent.encoding;
            modifiers = parent.modifiers;
            largeFileSize = parent.largeFileSize;
            replacer = parent.replacer;
            matcher = new TagMatcher(this);
            Parse();
        }

        private string NextCloneId()
        {
            cloneId++;
            return cloneId.ToString();
        }

        private bool IsAfterBoundary(PathSegment bar)
        {
            return boundary < bar.Parent.Index;
        }

        private TextTemplate CreateSegment(string raw, string sourceText, int num)
        {
            // Each line gets a unique clone token, which ResizeSegments later uses to group the
            // lines of a block.
            var tokens = new[] { StringTable.jbq(3568) + NextCloneId() };

            // Lines without tags need no tracking.
            if (!TagHelper.IsTagMatch(raw, regex))
            {
                return TextTemplate.Create(raw, sourceText, tokens);
            }

            var currentTags = new List<PathSegment>();
            var segment = new TextTemplate(raw, currentTags, sourceText, tokens, num, false);

            matcher.BeginScan(raw, segment);

            // matcher.OnTagMatch adds each tag to this segment, so BeginScan has to run before
            // this call.
            TagHelper.ParseTags<PathSegment>(regex, tags, raw, TagHelper.EmptyReplacements, null, true, matcher.OnTagMatch);

            return segment;
        }

        private void Parse()
        {
            var foundIndex = 0;
            var curLineStart = 0;

            while (foundIndex < text.Length)
            {
                var curChar = text[foundIndex];
                if (curChar != '\r' && curChar != '\n')
                {
                    foundIndex++;
                    continue;
                }

                // The line ending is the character itself or a pair of different line characters.
                var isLast = foundIndex == text.Length - 1;
                var nextChar = isLast ? curChar : text[foundIndex + 1];
                string foundString;
                if (isLast)
                {
                    foundString = curChar.ToString();
                }
                else if (nextChar == '\r' && nextChar != curChar)
                {
                    foundString = StringTable.jbq(12188);
                }
                else if (nextChar == '\n' && nextChar != curChar)
                {
                    foundString = StringTable.jbq(2294);
                }
                else
                {
                    foundString = curChar.ToString();
                }

                var curLineStr = text.Substring(curLineStart, foundIndex - curLineStart);
                foundIndex += foundString.Length;
                curLineStart = foundIndex;
                segments.Add(CreateSegment(curLineStr, foundString, segments.Count));
                // The boundary follows the number of lines read so far, so tags on later lines are
                // inserted after earlier ones.
                boundary = segments.Count;
            }

            // We got data after the last line ending.
            if (curLineStart < text.Length)
            {
                // A last line without an ending borrows the ending of the previous line, and
                // FlushOutput drops it again.
                var ending = segments.Count > 0 ? segments[segments.Count - 1].Terminator : Environment.NewLine;
                segments.Add(CreateSegment(text.Substring(curLineStart), ending, segments.Count));
            }

            boundary = segments.Count;

            // Buffers are initialized only after every line is read, once all tags are known.
            foreach (var tagsValue in tags.Values)
            {
                tagsValue.Initialize();
            }
        }

        #region Tags
        /// <summary>
        /// The number of unique tags in the file.
        /// </summary>
        /// <returns>The tag count.</returns>
        public int TagCount()
        {
            return tags.Count;
        }

        /// <summary>
        /// Gets the number of available tagged lines for a tag.
        /// </summary>
        /// <param name="tagName">The name of the tag.</param>
        /// <returns>The count, or -1 if the tag is unknown.</returns>
        public int GetGroupIndex(string tagName)
        {
            SlidingBuffer<PathSegment> node;
            if (!tags.TryGetValue(tagName, out node))
            {
                return -1;
            }

            return node.Available();
        }

        /// <summary>
        /// Gets the tagged lines of a tag.
        /// </summary>
        /// <param name="tagName">The name of the tag.</param>
        /// <returns>The tagged lines.</returns>
        public SlidingBuffer<PathSegment> GetGroup(string tagName)
        {
            return tags[tagName];
        }

        /// <summary>
        /// Returns all the Tags in the current <see cref="ITemplater"/> instance.
        /// </summary>
        /// <value>The tags.</value>
        public IEnumerable<string> Tags => tags.Keys;

        /// <summary>
        /// Gets the metadata of a tag.
        /// </summary>
        /// <param name="tagName">The name of the tag.</param>
        /// <param name="only">True to get the names of all tagged lines, otherwise the arguments of the current one.</param>
        /// <returns>A list of metadata</returns>
        public string[] GetMetadata(string tagName, bool only)
        {
            if (!tags.TryGetValue(tagName, out SlidingBuffer<PathSegment> node))
            {
                return EmptyMetadata;
            }

            if (only)
            {
                return node.NameList();
            }

            if (node.Available() == 0)
            {
                return EmptyMetadata;
            }

            return node.Current().Declaration().Arguments;
        }

        /// <summary>
        /// Gets a single metadata.
        /// </summary>
        /// <param name="tagName">The name of the tag.</param>
        /// <param name="taggedLine">The tagged line to use.</param>
        /// <returns>A list of metadata</returns>
        public string[] GetMetadata(string tagName, int taggedLine)
        {
            // A negative index has no metadata, so null is returned rather than an empty array.
            if (taggedLine < 0)
            {
                return null;
            }

            // The last tag's buffer is cached, because callers often ask for many tagged lines of
            // one tag in a row. An unknown name caches a null node, so the next call with that
            // name looks it up again.
            if(tagName == cachedTagName && cachedTagNode != null)
            {
                var currentFast = cachedTagNode.Peek(taggedLine);
                if (currentFast != null)
                {
                    return currentFast.Path;
                }
            }
            else
            {
                cachedTagName = tagName;
                if(tags.TryGetValue(tagName, out cachedTagNode))
                {
                    var last = cachedTagNode.Peek(taggedLine);
                    if (last != null)
                    {
                        return last.Path;
                    }
                }
            }

            return null;
        }
        #endregion

        private object ApplyModifiers(object content, string tagName, string[] meta)
        {
            for (var i = 0; i < modifiers.Length; i++)
            {
                content = modifiers[i](content, tagName, meta);
            }

            return content;
        }

        /// <summary>
        /// Replaces the first matching tag with the given content.
        /// </summary>
        /// <param name="tag">The tag to use when finding the context to replace.</param>
        /// <param name="with">The content to replace the tag with.</param>
        /// <returns>True if a tag was found and replaced.</returns>
        public bool Replace(string tag, object with)
        {
            var currentTag = TagHelper.TakeFirst<PathSegment>(tags, tag, true);
            if (currentTag == null)
            {
                return false;
            }

            // First one whatever it is.
            var f = ApplyModifiers(with, tag, currentTag.Declaration().Arguments);

            replacer.Replace(tag, f);
            currentTag.SetName(f?.ToString() ?? string.Empty);

            return true;
        }

        /// <summary>
        /// Replaces a single tagged line.
        /// </summary>
        /// <param name="tag">The tag to use.</param>
        /// <param name="taggedLine">The tagged line to replace.</param>
        /// <param name="with">The content to replace it with.</param>
        /// <returns>The tagged line if the same tag follows on its line, else -1.</returns>
        public int Replace(string tag, int taggedLine, object with)
        {
            return ReplaceRepeated(tag, taggedLine, with, taggedLine);
        }

        /// <summary>
        /// Replaces a single tagged line and passes the given destination on to the replacer.
        /// </summary>
        /// <param name="tag">The tag to use.</param>
        /// <param name="taggedLine">The tagged line to replace.</param>
        /// <param name="with">The content to replace it with.</param>
        /// <param name="destination">The position passed on to the replacer.</param>
        /// <returns>The tagged line if the same tag follows on its line, else -1.</returns>
        public int ReplaceRepeated(string tag, int taggedLine, object with, int destination)
        {
            var currentTag = TagHelper.TakeAt<PathSegment>(tags, tag, taggedLine, true);
            if (currentTag == null)
            {
                return -1;
            }

            // First one whatever it is.
            var f = ApplyModifiers(with, tag, currentTag.Declaration().Arguments);

            replacer.Replace(tag, destination, f);
            currentTag.SetName(f?.ToString() ?? string.Empty);

            // Only lines holding a tag more than once can have the same tag further on.
            var segment = currentTag.Parent;
            // Only lines flagged by TagMatcher, where a tag appears twice, are searched for a
            // later use of the same tag.
            if (!segment.Complete)
            {
                return -1;
            }

            var parts = segment.Parts;
            for (var i = currentTag.Index + 1; i < parts.Count; i++)
            {
                if (parts[i].Declaration().Extra == tag)
                {
                    // Returns the same tagged line so the caller can replace the next use of the
                    // tag on that line.
                    return taggedLine;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns one slot per part of the lines from beginSegment to stopSegment, in order. A
        /// slot stays null for a sealed part or an unknown tag, so indexes keep matching the parts.
        /// </summary>
        private SlidingBuffer<PathSegment>[] CollectNodes(int beginSegment, int stopSegment)
        {
            var stopCount = segments[beginSegment].Parts.Count;
            for (var i = beginSegment + 1; i <= stopSegment; i++)
            {
                stopCount += segments[i].Parts.Count;
            }
            var apply = new SlidingBuffer<PathSegment>[stopCount];
            var a = 0;

            for (var j = beginSegment; j <= stopSegment; j++)
            {
                var cachedGroup = segments[j].Parts;
                for (var m = 0; m < cachedGroup.Count; m++, a++)
                {
                    var item = cachedGroup[m];
                    if (item.IsSealed())
                    {
                        continue;
                    }

                    tags.TryGetValue(item.Declaration().Extra, out var node);
                    apply[a] = node;
                }
            }

            return apply;
        }

        private void ResizeSegments(IEnumerable<string> tag, int amount, List<PathSegment> everything)
        {
            // Positions are only checked when lines will actually be copied.
            if (amount > 1)
            {
                TagHelper.CheckPositions<PathSegment>(maxDegree, everything);
            }

            token.ThrowIfCancellationRequested();

            // Our first one.
            var segment = everything[0].Parent;
            int minSegmentIndex;
            int maxSegmentIndex;
            minSegmentIndex = maxSegmentIndex = segment.Index;

            // Finds the lowest and highest segment index among the tags to resize. Consecutive
            // tags on the same line are skipped; the loop assumes the list is not empty.
            for (var i = 1; i < everything.Count; i++)
            {
                // Grab the data point's segment
                var tSegment = everything[i].Parent;
                if(tSegment == segment)
                {
                    continue;
                }

                var checkThis = tSegment.Index;
                if (minSegmentIndex > checkThis)
                {
                    minSegmentIndex = checkThis;
                }

                if (maxSegmentIndex < checkThis)
                {
                    maxSegmentIndex = checkThis;
                }

                segment = tSegment;
            }

            // Number of segments the clones will add.
            var count = (maxSegmentIndex - minSegmentIndex + 1) * (amount - 1);

            // Perform the operation
            if (amount == 0)
            {
                RemoveTags(minSegmentIndex, maxSegmentIndex);

                segments.RemoveRange(minSegmentIndex, maxSegmentIndex - minSegmentIndex + 1);

                for (var i = minSegmentIndex; i < segments.Count; i++)
                {
                    segments[i].Index = i;
                }

                return;
            }

            // A single line kept as it is needs no work.
            if (amount == 1 && maxSegmentIndex <= minSegmentIndex)
            {
                return;
            }

            var applyTags = CollectNodes(minSegmentIndex, maxSegmentIndex);

#region Large File Disk Writing
            // Write the leading segments to the stream when none of them holds an open tag.
            if (amount > 1 && largeFileMode && minSegmentIndex > largeFileSize)
            {
                // The loop stops early once an open tag is found, since largeFileMode is also the
                // loop condition.
                for (int i = 0; largeFileMode && i < minSegmentIndex; i++)
                {
                    var cachedData = segments[i].Parts;
                    foreach (var dataPoint in cachedData)
                    {
                        largeFileMode = largeFileMode && dataPoint.IsSealed();
                    }
                }

                if (largeFileMode)
                {
                    if(writeBuffer == null)
                    {
                        writeBuffer = new byte[16384];
                    }

                    if(writeBuilder == null)
                    {
                        writeBuilder = new StringBuilder(2048);
                    }

                    // Open and Append
                    if(output == null)
                    {
                        output = streamFactory();
                    }

                    // Write the first chunk and adjust the indexes.
                    WriteSegments(output, writeBuilder, false, writeBuffer, minSegmentIndex);
                    maxSegmentIndex -= minSegmentIndex;
                    segments.RemoveRange(0, minSegmentIndex);
                    minSegmentIndex = 0;

                    for (var i = 0; i <= maxSegmentIndex; i++)
                    {
                        segments[i].Index = i;
                    }

                    // The nodes are compacted after the leading segments are removed, so no buffer
                    // keeps pointing at segments that were already written.
                    foreach (var node in applyTags)
                    {
                        node?.Compact();
                    }
                }
            }
#endregion

            // Shift the segments after the resized block.
            for (var i = maxSegmentIndex + 1; i < segments.Count; i++)
            {
                segments[i].Index = i + count;
            }

            // Moves the boundary to the first clone line (as Parse keeps it at the line being read)
            // so IsAfterBoundary orders clone tags against it; each clone line adds one to it.
            boundary = maxSegmentIndex + 1;
            var cachedTags = new HashSet<string>(tag);

            var cachedFilter = new bool[applyTags.Length];
            var cachedSegmentLine = segments[minSegmentIndex].Tokens;

            // Takes the clone token of the block's first line, if it has one. The other lines of
            // the block take on that token, so the block is handled as one group.
            var blockToken = cachedSegmentLine.Length > 0 &&
                cachedSegmentLine[cachedSegmentLine.Length - 1].StartsWith(StringTable.jbq(3568), StringComparison.Ordinal)
                ? cachedSegmentLine[cachedSegmentLine.Length - 1] : null;

            for (var i = 0; i < applyTags.Length; i++)
            {
                var node = applyTags[i];
                // Only tags that are outside the resized set and still have lines available have
                // their last path segment relinked on each clone.
                cachedFilter[i] = node != null && blockToken != null && node.Available() > 0 && !cachedTags.Contains(node.Current().Declaration().Extra);
            }

            if (maxSegmentIndex > minSegmentIndex && blockToken != null)
            {
                var applyCount = segments[minSegmentIndex].Parts.Count;
                for (var i = minSegmentIndex + 1; i <= maxSegmentIndex; i++)
                {
                    var cachedSegment = segments[i];
                    cachedSegment.Tokens[0] = blockToken;
                    var cachedSegmentData = cachedSegment.Parts;
                    for (var j = 0; j < cachedSegmentData.Count; j++)
                    {
                        // applyCount starts after the first line's parts, because CollectNodes
                        // lists the nodes in the same order as the parts, line by line.
                        var node = applyTags[applyCount++];
                        var item = cachedSegmentData[j];
                        if (!item.IsSealed() && node != null)
                        {
                            item.ReplaceLastSegment(blockToken, node);
                        }
                    }
                }
            }

            // Cloning magic.
            if (amount > 1)
            {
                var newSegments = new TextTemplate[count];
                var newSegmentsOffset = 0;
                // Each copy of the block gets a fresh clone token. cloneDataOffset restarts at 0
                // so the clone parts line up again with the nodes from CollectNodes.
                for (var j = 1; j < amount; j++)
                {
                    var cloneData = new[] { StringTable.jbq(3568) + NextCloneId() };
                    var cloneDataOffset = 0;
                    for (var i = minSegmentIndex; i <= maxSegmentIndex; i++)
                    {
                        // Each copy is placed at its final index, after the original block and
                        // after the copies made before it.
                        var newSection = segments[i].Expand(cloneData, maxSegmentIndex + newSegmentsOffset + 1);
                        newSegments[newSegmentsOffset++] = newSection;
                        var cachedDataPoints = newSection.Parts;
                        for (var k = 0; k < cachedDataPoints.Count; k++)
                        {
                            var node = applyTags[cloneDataOffset++];
                            if (node == null)
                            {
                                continue;
                            }

                            var clone = cachedDataPoints[k];
                            if (clone.IsSealed())
                            {
                                continue;
                            }

                            // The cloned tag is added to its tag's buffer so that later Replace
                            // calls can reach it.
                            node.InsertSorted(clone, IsAfterBoundary);

                            if (cachedFilter[cloneDataOffset - 1])
                            {
                                clone.ReplaceLastSegment(blockToken, node);
                            }
                        }

                        boundary++;
                    }
                }

                segments.InsertRange(maxSegmentIndex + 1, newSegments);
            }
        }

        /// <summary>
        /// Resizes the specified tags in the file.
        /// </summary>
        /// <param name="queries">The tags to look up (regex pattern is not available here).</param>
        /// <param name="amount">The new amount of tagged lines.</param>
        /// <returns>True if the resize operation was successful, else false.</returns>
        public bool Resize(IEnumerable<string> queries, int amount)
        {
            if (!TagHelper.TakeTags<PathSegment>(queries, tags, false, resizeCache))
            {
                return false;
            }

            ResizeSegments(queries, amount, resizeCache);
            return true;
        }

        /// <summary>
        /// Resizes the specified tagged lines in the file.
        /// </summary>
        /// <param name="queries">The tagged lines to set a new amount for.</param>
        /// <param name="amount">The new amount of tags.</param>
        /// <returns>True if the resize operation was successful, else false.</returns>
        public bool Resize(IEnumerable<TagPosition> queries, int amount)
        {
            if (queries == null || amount < 0)
            {
                return false;
            }

            var positionsByTag = TagHelper.TakeByPositions<PathSegment>(queries, tags, amount == 0, resizeCache);
            if (positionsByTag.Count <= 0)
            {
                return false;
            }

            ResizeSegments(positionsByTag.Keys, amount, resizeCache);
            return true;
        }

        #region Resize Helpers
        private void RemoveTags(int begin, int end)
        {
            for (var segmentIndex = begin; segmentIndex <= end; segmentIndex++)
            {
                var segment = segments[segmentIndex];
                foreach (var data in segment.Parts)
                {
                    if (data.IsSealed())
                    {
                        continue;
                    }

                    var node = default(SlidingBuffer<PathSegment>);
                    if (!tags.TryGetValue(data.Declaration().Extra, out node))
                    {
                        continue;
                    }

                    node.Remove(data);
                    if (node.Available() == 0)
                    {
                        // No tagged lines are left for this tag.
                        tags.Remove(data.Declaration().Extra);
                    }
                }
            }
        }
        #endregion

        #region Clone
        /// <summary>
        /// Clones the current <see cref="ITemplater"/> and creates as many
        /// instances as specified, designed to let you keep writing to the instances.
        /// </summary>
        /// <param name="count">The number of instances of <see cref="ITemplater"/> to create.</param>
        /// <returns>The copies of the <see cref="ITemplater"/>s in the form of <see cref="IEnumerable{ITemplater}"/>.</returns>
        public IEnumerable<ITemplater> Clone(int count)
        {
            // Once segments have been written to the stream, the remaining text is incomplete, so
            // cloning is refused.
            if (largeFileMode && writeBuffer != null)
            {
                throw new NotSupportedException(StringTable.jbq(12196));
            }

            var file = new StringBuilder(2048);
            for (var i = 0; i < segments.Count; i++)
            {
                segments[i].Render(file);
            }

            // Each clone parses the rendered text, with values already replaced, and shares this
            // document's settings and replacer.
            var list = Enumerable.Range(1, count).Select(c => new TemplateDocument(file.ToString(), this)).ToList();
            clones.AddRange(list);
            return list;
        }

        /// <summary>
        /// Writes the segments before the given one to the stream.
        /// </summary>
        /// <param name="file">The file stream to dump the data in.</param>
        /// <param name="sb">The string builder to recycle.</param>
        /// <param name="addEOF">Whether to drop the line ending of the last segment.</param>
        /// <param name="cachedBuffer">The recycled byte buffer.</param>
        /// <param name="segStop">The number of segments to write.</param>
        /// <returns>Buffer with re-initialized array if needed.</returns>
        private byte[] WriteSegments(Stream file, StringBuilder sb, bool addEOF, byte[] cachedBuffer, int segStop)
        {
            for (var segment = 0; segment < segStop; segment++)
            {
                // Flush whenever the builder grows past its chunk size.
                if (sb.Length > 2048)
                {
                    var actualData = sb.ToString();
                    // Sizes the byte buffer for four bytes per character, which covers the worst
                    // case of the common encodings; the buffer only ever grows and is returned so
                    // callers can keep reusing it.
                    if(actualData.Length * 4 > cachedBuffer.Length)
                    {
                        cachedBuffer = new byte[actualData.Length * 4];
                    }

                    var dataSize = encoding.GetBytes(actualData, 0, actualData.Length, cachedBuffer, 0);
                    file.Write(cachedBuffer, 0, dataSize);
                    sb.Length = 0;
                }

                segments[segment].Render(sb);
            }

            if (addEOF)
            {
                sb.Length = sb.Length - segments.Last().Terminator.Length;
            }

            var actualEOFData = sb.ToString();
            if (actualEOFData.Length * 4 > cachedBuffer.Length)
            {
                cachedBuffer = new byte[actualEOFData.Length * 4];
            }

            var actualEOFDataLen = encoding.GetBytes(actualEOFData, 0, actualEOFData.Length, cachedBuffer, 0);
            file.Write(cachedBuffer, 0, actualEOFDataLen);
            sb.Length = 0;
            return cachedBuffer;
        }
        #endregion

        #region Best Clone Solution
        /// <summary>
        /// Writes the remaining segments of this template and of all its clones to the output stream.
        /// </summary>
        public void FlushOutput()
        {
            var sb = new StringBuilder(2048);

            // Drop the line ending that the template did not have at its end.
            var hasLineEnding = segments.Count > 0 && !text.EndsWith(segments[segments.Count - 1].Terminator);

            var data = new byte[16384];
            if(output == null)
            {
                output = streamFactory();
            }

            // Only the last document written drops the added ending, which is either this document
            // or its last clone.
            data = WriteSegments(output, sb, clones.Count == 0 ? hasLineEnding : false, data, segments.Count);

            // Write each of the clones we might have had. Last one gets the ending line info.
            for (var i = 0; i < clones.Count; i++)
            {
                // The byte buffer is passed along so each clone can reuse what earlier writes
                // grew.
                data = clones[i].WriteSegments(output, sb, i == clones.Count - 1 ? hasLineEnding : false, data, clones[i].segments.Count);
            }
        }
        #endregion

        private class TagMatcher
        {
            private readonly TemplateDocument owner;
            private readonly HashSet<string> seen = new HashSet<string>();
            private int position;
            private string line;
            private List<PathSegment> parts;
            private TextTemplate segment;

            public TagMatcher(TemplateDocument owner)
            {
                this.owner = owner;
            }

            public void BeginScan(string line, TextTemplate segment)
            {
                this.line = line;
                seen.Clear();
                position = 0;
                this.segment = segment;
                parts = segment.Parts;
            }

            public bool OnTagMatch(TemplateTag tag, SlidingBuffer<PathSegment> node)
        {
                // The search starts after the previous match, so repeated tags on one line get
                // separate positions; this relies on the tags being reported in line order.
                var index = line.IndexOf(tag.Value, position, StringComparison.Ordinal);
                position = index + tag.Value.Length;
                var item = new PathSegment(segment, tag, index);
                parts.Add(item);
                node.InsertSorted(item, owner.IsAfterBoundary);

                // A tag found twice on the same line marks the line.
                if (!seen.Add(tag.Extra))
                {
                    segment.Complete = true;
                }

                return true;
            }
        }
    }
}
