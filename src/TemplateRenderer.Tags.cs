/*
 * Finds template tags in a sheet-like package part and records one DocumentPartWriter per tag
 * occurrence in per-tag buffers held in TagMap, then answers lookups and replacements against
 * those buffers. ProcessPart walks the rows and columns of one chunk and hands each entry to
 * ProcessFragment, which parses the entry's value, references, edits and shapes with
 * TagHelper.ParseTags. Each parse uses one of four callbacks that build a writer from the shared
 * Current* fields and pass it to ProcessNode, so those fields must be set before each ParseTags
 * call. GetMetadata and Replace look in TagMap first and then in Fragments, and RebuildTags keeps
 * TagNames in step when tags disappear.
 */
using System.Collections.Generic;
using System.IO.Packaging;
using System.Xml.Linq;

namespace Templating
{
	internal sealed partial class TemplateRenderer : ELVIVEX.Templater.ITemplater
	{
		/// <summary>
		/// Parses the tags of one segment entry in a fixed order: the value element, or else the
		/// inline string element when the entry is not emittable, then entry references, then edits, then
		/// top-level ranges, and returns the total number of tags handled.
		/// </summary>
		private int ProcessFragment( PartBuilder.SegmentEntry entry, bool strict, PartBuilder builder, bool isLast )
		{
			int i = 0;
			// The callbacks read CurrentItem when they build writers, so every tag found below is
			// tied to this entry.
			CurrentItem = entry;
			// The value-element branch runs only when IsEntryEmittable returns false; if it returns
			// true, the inline string element is not parsed either, because it sits in the else branch.
			if ( entry.FormulaElement == null && entry.ValueElement != null && !IsEntryEmittable( builder, entry, isLast ) )
			{
				CurrentElement = entry.ValueElement;
				i += TagHelper.ParseTags<DocumentPartWriter>( Pattern, TagMap, (string)ResolveEntryValue( Parser, entry ), Source.Replacements, Source.TagCache, strict, TryProcessMatch );
			}
			else if ( entry.InlineStringElement != null && !builder.IsEmittable( entry, isLast ) )
			{
				CurrentElement = entry.InlineStringElement;
				i += TagHelper.ParseTags<DocumentPartWriter>( Pattern, TagMap, Parser.ReadText( entry.InlineStringElement ), Source.Replacements, Source.TagCache, strict, TryProcessMatch );
			}
			if ( entry.EntryRefs != null )
			{
				foreach ( PartBuilder.EntryReference reference in entry.EntryRefs )
				{
					if ( reference.Reference == null )
						continue;
					string l = ( (string)ReplaceText( GetWeakTarget( reference.Reference ), GetResourceString( 14236 ), StringTable.jbq( 14246 ) ) ).Replace( StringTable.jbq( 14252 ), (string)GetResourceString( 46 ) );
					l = ( (string)ReplaceText( l, StringTable.jbq( 14262 ), GetResourceString( 14246 ) ) ).Replace( (string)GetResourceString( 14272 ), (string)GetResourceString( 46 ) );
					l = ( (string)ReplaceText( l, GetResourceString( 14282 ), GetResourceString( 14292 ) ) ).Replace( (string)GetResourceString( 14298 ), (string)GetResourceString( 60 ) );
					l = (string)ReplaceText( l, GetResourceString( 14308 ), GetResourceString( 14292 ) );
					l = ( (string)ReplaceText( l, GetResourceString( 14318 ), GetResourceString( 60 ) ) ).Replace( StringTable.jbq( 14328 ), StringTable.jbq( 14338 ) ).Replace( (string)GetResourceString( 14344 ), StringTable.jbq( 74 ) ).Replace( (string)GetResourceString( 14354 ), (string)GetResourceString( 14338 ) );
					l = (string)ReplaceText( l, StringTable.jbq( 14364 ), GetResourceString( 74 ) );
					// References whose rewritten text has no tag are skipped before any binding is
					// created, so Bindings only gains entries that carry tags.
					if ( !TagHelper.IsTagMatch( l, Pattern ) )
						continue;
					ElementState state = new ElementState();
					state.target = reference;
					// The binding writes back through state.SetText; making it CurrentElement lets
					// TryProcessMatch wrap it in the writer for each tag parsed from l.
					ValueBinding<XElement> p = new ValueBinding<XElement>( state.target.Element, state.target.Element.Name, l, state.SetText, null, state.target.Element );
					Bindings.Add( p );
					CurrentElement = p;
					i += TagHelper.ParseTags<DocumentPartWriter>( Pattern, TagMap, l, Source.Replacements, Source.TagCache, strict, TryProcessMatch );
				}
			}
			if ( entry.Edits != null )
			{
				foreach ( PartSynchronizer.SyncEntry edit in entry.Edits )
				{
					// Edits without a placeholder are not parsed at all, and CurrentLayout keeps
					// its previous value for them.
					if ( !edit.HasPlaceholder )
						continue;
					string t = (string)GetEditText( edit );
					// ProcessSection reads CurrentLayout, so it must point at this edit before
					// ParseTags runs.
					CurrentLayout = edit;
					if ( TagHelper.IsTagMatch( t, Pattern ) )
						i += TagHelper.ParseTags<DocumentPartWriter>( Pattern, TagMap, t, Source.Replacements, Source.TagCache, strict, ProcessSection );
				}
			}
			if ( entry.Ranges != null )
			{
				foreach ( PartRewriter.ShapeNode node in entry.Ranges )
				{
					// Only top-level ranges are scanned; nested shapes are skipped here.
					if ( !node.isTopLevel )
						continue;
					string x = node.CollectText();
					// Both the shape-text pass and the tag-attribute pass below read CurrentStyle,
					// so one assignment serves both callbacks.
					CurrentStyle = node;
					if ( TagHelper.IsTagMatch( x, Pattern ) )
						i += TagHelper.ParseTags<DocumentPartWriter>( Pattern, TagMap, x, Source.Replacements, Source.TagCache, strict, ProcessAttributeMatch );
					// A shape with no tag attribute still had its text parsed above; only the
					// attribute pass is skipped.
					if ( node.TagAttribute == null )
						continue;
					string db = (string)GetAttributeValue( node.TagAttribute );
					if ( TagHelper.IsTagMatch( db, Pattern ) )
						i += TagHelper.ParseTags<DocumentPartWriter>( Pattern, TagMap, db, Source.Replacements, Source.TagCache, strict, ProcessAttributeValue );
				}
			}
			return i;
		}

		/// <summary>
		/// Binds every tag found in the column and row window of the chunk inside the part, recording
		/// the part as the current part, the arguments and the excluded tags for the match callbacks,
		/// and returns how many tags were processed.
		/// </summary>
		private int ProcessPart( PackagePart part, HashSet<string> excluded, string[] arguments, SheetBuilder.SheetChunk chunk )
		{
			PartState state = new PartState();
			state.context = chunk.Range;
			PartBuilder sheet = Binder.GetSheet( part );
			// The part's index orders writers across parts; MatchesPartScope compares other
			// writers against CurrentIndex.
			int partIndex = Source.PartIndexes[ part ];
			CurrentIndex = partIndex;
			CurrentPart = part;
			Arguments = arguments;
			// Cleared so no writer from a previous call is tied to an entry until ProcessFragment
			// sets one.
			CurrentItem = null;
			CurrentImage = state.context;
			Excluded = excluded;
			List<XElement> nodes = Nodes;
			// Nodes is a shared list reused between calls, so it is emptied before this part's
			// walk.
			nodes.Clear();
			int count = 0;
			bool hasHeader = chunk.HasHeader;
			bool isLast = chunk.IsLast;
			// Computed once per chunk and only for chunks with a header, because CreateField below
			// is the only user.
			List<PartLinkSet> matchingParts = hasHeader ? sheet.GetMatchingParts() : null;
			// The next node is read before the body runs, so the walk stops at the first node
			// beyond the last row or when the list ends.
			for ( PartBuilder.SegmentNode next = sheet.FindNodeByPosition( state.context.GetFirstRow() ); next != null && next.Position <= state.context.GetLastRow(); )
			{
				PartBuilder.SegmentNode node = next;
				next = next.NextNode;
				if ( node.Entries != null && node.Entries.Count != 0 )
				{
					// A result of -1 means this node has no entry at or after the first column, so
					// the node is skipped.
					int first = node.IndexOfEntryFrom( state.context.GetFirstColumn() );
					if ( first != -1 )
					{
						// List.FindIndex returns -1 when no entry from first onward passes the
						// threshold, which makes last -2 and selects through the final entry.
						// Example: with 5 entries and first 1, a match at index 3 gives last 2; no
						// match gives last 4.
						int last = node.Entries.FindIndex( first, state.IsAboveThreshold ) - 1;
						if ( last == -2 )
							last = node.Entries.Count - 1;
						// The range is linked to the template, rows, columns and extras before its
						// entries are parsed.
						if ( chunk.Template != null )
							sheet.AssignPartToRange( node, first, last, chunk.Template );
						if ( chunk.Rows != null )
							foreach ( PartLinkSet row in chunk.Rows )
								sheet.AssignPartToRange( node, first, last, row );
						if ( chunk.Columns != null )
							foreach ( XmlFragment column in chunk.Columns )
								sheet.AssignTableToRange( node, first, last, column );
						if ( chunk.Extras != null )
							foreach ( XmlFragment extra in chunk.Extras )
								sheet.AssignTableToRange( node, first, last, extra );
						for ( int k = first; k <= last; k++ )
						{
							PartBuilder.SegmentEntry entry = node.Entries[ k ];
							if ( entry.FormulaElement != null )
							{
								// Fields are created only when the chunk has a header, which is
								// also the only case where matchingParts is not null.
								if ( hasHeader )
									entry.Field = sheet.CreateField( entry, matchingParts );
							}
							// Entries in a chunk are always parsed with strict set to false.
							count += ProcessFragment( entry, false, sheet, isLast );
						}
					}
				}
			}
			return count;
		}

		/// <summary>
		/// TagNames is replaced whenever RebuildTags drops a tag name.
		/// </summary>
		public IEnumerable<string> Tags => TagNames;

		/// <summary>
		/// Returns null when the tag name has no buffer.
		/// </summary>
		internal SlidingBuffer<DocumentPartWriter> GetEntry( string a )
		{
			SlidingBuffer<DocumentPartWriter> c;
			TagMap.TryGetValue( a, out c );
			return c;
		}

		/// <summary>
		/// Comparator for InsertSorted. Example: with CurrentIndex 2, a writer in part 3 returns
		/// true, in part 1 false, and in part 2 the result depends on IsSameCell against
		/// CurrentSection.
		/// </summary>
		private bool MatchesPartScope( DocumentPartWriter writer )
		{
			// The reference check skips the index lookup when the writer belongs to the part being
			// processed.
			int index = (object)writer.Package == (object)CurrentPart ? CurrentIndex : Source.PartIndexes[ writer.Package ];
			if ( index > CurrentIndex )
				return true;
			if ( index == CurrentIndex )
				return IsSameCell( writer, CurrentSection );
			return false;
		}

		private bool TryProcessMatch( TemplateTag tag, SlidingBuffer<DocumentPartWriter> buffer )
		{
			// All constructor inputs come from shared fields set by ProcessPart and
			// ProcessFragment.
			DocumentPartWriter writer = new DocumentPartWriter( CurrentElement, CurrentItem, tag, CurrentPart, Parser, Arguments, CurrentImage );
			return ProcessNode( tag, buffer, writer );
		}

		private bool ProcessNode( TemplateTag tag, SlidingBuffer<DocumentPartWriter> buffer, DocumentPartWriter writer )
		{
			NamedValueSetter setter = new NamedValueSetter();
			setter.table = writer.Table();
			// A writer is rejected, and never inserted, when arguments are set and it contains the
			// string-table segment, or when its table is anchored.
			bool accepted = ( Arguments == null || !writer.ContainsSegment( StringTable.jbq( 15242 ) ) ) && ( setter.table == null || !setter.table.IsAnchored );
			if ( !accepted )
				return false;
			setter.name = tag.Value;
			// The change handler is attached only for an external table whose values include the
			// tag name and whose first row equals the writer's table node position.
			if ( setter.table != null
				&& setter.table.IsExternal
				&& setter.table.MatchesAnyValue( setter.name )
				&& setter.table.Relations.GetFirstRow() == writer.TableNode.GetPosition() )
				writer.AddChangeHandler( setter.SetNamedValue );
			// Set before InsertSorted so MatchesPartScope compares against this writer.
			CurrentSection = writer;
			buffer.InsertSorted( writer, MatchesPartScope );
			if ( writer.IsExtended )
				buffer.AddToTag( writer.Label, writer );
			// When Excluded is set and the tag's extra value is not in it, the buffer's current
			// writer gets a label if it has none, using the last path element or Prefix plus the
			// running counter, which then increments; the new writer then appends that same label.
			if ( Excluded != null
				&& !Excluded.Contains( tag.Extra ) )
			{
				DocumentPartWriter current = buffer.Current();
				if ( !current.IsExtended )
				{
					string[] path = current.Path;
					string label = path.Length != 0 ? path[ path.Length - 1 ] : Prefix + counter++;
					current.AppendSegment( label, buffer );
				}
				writer.AppendSegment( current.Label, buffer );
			}
			return true;
		}

		private bool ProcessSection( TemplateTag a, SlidingBuffer<DocumentPartWriter> c )
		{
			ContextHolder i = new ContextHolder();
			i.Tag = a;
			i.Element = CurrentLayout;
			// The three callbacks below differ only in the attribute name, the setter and refresh
			// hooks, and whether Arguments falls back to DefaultTags.
			ValueBinding<PartSynchronizer.SyncEntry> f = new ValueBinding<PartSynchronizer.SyncEntry>( i.Element.SourceElement, XmlNames.XmlName37, i.Tag.Value, i.Assign, i.Element.UpdateValues, i.Element );
			Bindings.Add( f );
			DocumentPartWriter h = new DocumentPartWriter( f, CurrentItem, i.Tag, CurrentPart, Parser, Arguments ?? DefaultTags, CurrentImage );
			return ProcessNode( i.Tag, c, h );
		}

		private bool ProcessAttributeMatch( TemplateTag a, SlidingBuffer<DocumentPartWriter> c )
		{
			AttributeState i = new AttributeState();
			i.Tag = a;
			i.Element = CurrentStyle;
			ValueBinding<PartRewriter.ShapeNode> f = new ValueBinding<PartRewriter.ShapeNode>( i.Element.Element, XmlNames.XmlName56, i.Tag.Value, i.Assign, i.Element.Refresh, i.Element );
			Bindings.Add( f );
			DocumentPartWriter h = new DocumentPartWriter( f, CurrentItem, i.Tag, CurrentPart, Parser, Arguments ?? DefaultTags, CurrentImage );
			return ProcessNode( i.Tag, c, h );
		}

		private bool ProcessAttributeValue( TemplateTag a, SlidingBuffer<DocumentPartWriter> c )
		{
			AttributeSetter i = new AttributeSetter();
			i.Tag = a;
			i.Element = CurrentStyle;
			ValueBinding<PartRewriter.ShapeNode> f = new ValueBinding<PartRewriter.ShapeNode>( i.Element.Element, PackageHelper.ImageRelatedName, i.Tag.Value, i.Assign, i.Element.Refresh, i.Element );
			Bindings.Add( f );
			// Unlike the two callbacks above, this one passes Arguments without the DefaultTags
			// fallback.
			DocumentPartWriter h = new DocumentPartWriter( f, CurrentItem, i.Tag, CurrentPart, Parser, Arguments, CurrentImage );
			return ProcessNode( i.Tag, c, h );
		}

		public string[] GetMetadata( string a, bool c )
		{
			SlidingBuffer<DocumentPartWriter> @as;
			if ( c )
			{
				string[] h = DefaultTags;
				List<string> i = null;
				HashSet<string> j = null;
				if ( TagMap.TryGetValue( a, out @as ) )
				{
					// With no fragments, the local list is returned directly without copying.
					if ( Fragments.Length == 0 )
						return @as.NameList();
					h = @as.NameList();
				}
				foreach ( PackageIndexer.PartSection o in Fragments )
				{
					if ( !o.Tags.Contains( a ) )
						continue;
					if ( i == null )
					{
						i = new List<string>( h );
						j = new HashSet<string>( i );
					}
					foreach ( string r in o.Writer.GetMetadata( a, true ) )
					{
						if ( j.Add( r ) )
							i.Add( r );
					}
				}
				if ( i == null )
					return h ?? DefaultTags;
				return i.ToArray();
			}
			// With c false, only the first source is used: the current local writer's tag
			// arguments, else the first fragment that holds the tag.
			if ( TagMap.TryGetValue( a, out @as ) && @as.Available() != 0 )
				return ( (TemplateTag)GetCellObject( @as.Current() ) ).Arguments;
			foreach ( PackageIndexer.PartSection section in Fragments )
			{
				if ( section.Tags.Contains( a ) )
					return section.Writer.GetMetadata( a, false );
			}
			return DefaultTags;
		}

		public string[] GetMetadata( string a, int c )
		{
			if ( c < 0 || a == null )
				return null;
			int f;
			// CurrentName and CurrentEntry cache the last looked-up buffer so repeated indexed
			// calls for one name skip the TagMap lookup.
			if ( EqualsText( CurrentName, a ) && CurrentEntry != null )
			{
				DocumentPartWriter h = CurrentEntry.Peek( c );
				if ( h != null )
					return h.Segments;
				f = c - CurrentEntry.Available();
			}
			else
			{
				CurrentName = a;
				if ( TagMap.TryGetValue( a, out CurrentEntry ) )
				{
					DocumentPartWriter i = CurrentEntry.Peek( c );
					if ( i != null )
						return i.Segments;
					f = c - GetListCount( CurrentEntry );
				}
				else
					f = c;
			}
			// f is the index still to be found once local writers are counted. Example: c 5 with 2
			// local gives f 3; a fragment holding 2 names leaves f 1; a next fragment holding 4
			// answers index 1.
			foreach ( PackageIndexer.PartSection section in Fragments )
			{
				int o = GetIndexOfName( section.Writer, a );
				if ( o == -1 )
					continue;
				if ( o > f )
					return section.Writer.GetMetadata( a, f );
				f -= o;
			}
			return null;
		}

		private object ApplyTransforms( object a, string c, string[] f )
		{
			// Helpers run in array order, each receiving the previous result; with no helpers the
			// value is returned unchanged.
			for ( int i = 0; i < Helpers.Length; i++ )
				a = Helpers[ i ].Invoke( a, c, f );
			return a;
		}

		public bool Replace( string a, object c )
		{
			// Only the first writer for the name is consumed; fragments are tried only when none
			// remains locally.
			DocumentPartWriter writer = TagHelper.TakeFirst<DocumentPartWriter>( TagMap, a, true );
			if ( writer == null )
			{
				for ( int h = 0; h < Fragments.Length; h++ )
				{
					PackageIndexer.PartSection f = Fragments[ h ];
					int i = GetCountOfNames( f.Writer );
					if ( ReplaceValue( f.Writer, a, c ) )
					{
						// A changed tag count means the fragment no longer holds this tag, so it
						// is removed there and later fragments are checked by RebuildTags.
						if ( f.Writer.TagCount() != i )
						{
							f.Tags.Remove( a );
							RebuildTags( a, h + 1 );
						}
						return true;
					}
				}
				return false;
			}
			object cp = ApplyTransforms( c, a, ( (TemplateTag)GetCellObject( writer ) ).Arguments );
			Options.Replace( a, cp );
			WriteCellValue( cp, writer );
			// TotalTags tracks TagMap size so RebuildTags runs only when a local buffer was
			// removed.
			if ( TagMap.Count != TotalTags )
			{
				TotalTags = TagMap.Count;
				RebuildTags( a, 0 );
			}
			return true;
		}

		private void RebuildTags( string a, int c )
		{
			// A tag name stays listed while TagMap or any fragment from index c onward still holds
			// it; otherwise it is removed and TagNames regenerated.
			bool f = TagMap.ContainsKey( a );
			if ( !f )
			{
				for ( int h = c; h < Fragments.Length; h++ )
				{
					if ( Fragments[ h ].Tags.Contains( a ) )
					{
						f = true;
						break;
					}
				}
			}
			if ( f )
				return;
			TagList.Remove( a );
			TagNames = (string[])ToArrayOfStrings( TagList );
		}
	}
}
