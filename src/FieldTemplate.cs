/*
 * Parses a spreadsheet formula held in an XML element into a flat list of tokens (literals,
 * operators, quoted text, placeholders and cell references resolved against package parts) and
 * writes it back out. The constructor runs Tokenize, reads the kind, target and name attributes of
 * the element, and gathers every reference token into targets. The row-wise and column-wise update
 * methods adjust those references and the optional link, and they set the changed flag when they
 * do. The render methods build shifted or remapped copies of the text without touching the
 * element, and Commit writes the link and the rebuilt text back into it. Tokenize, every render
 * method and Commit all clear and reuse the one StringBuilder passed in, so a returned string must
 * be kept before the next call.
 */
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Text;
using System.Xml.Linq;

namespace Templating
{
	// Formula string.
	internal sealed class FieldTemplate
	{
		// Embedded formula element.
		private readonly XElement element;
		// Owning segment, if any.
		private readonly PartBuilder.SegmentEntry segment;
		// Formula string.
		public readonly string expression;
		// Reference parts.
		private readonly List<FieldTemplate.Token> tokens;
		// Expression references.
		internal readonly RangeReference[] targets;
		// If true, formula has been modified.
		private bool changed;
		// Containing part.
		public readonly PackagePart part;
		// Part resolver.
		private readonly Func<Uri, string> partName;
		/// <summary>
		/// Parsed from the target attribute, and only for link-kind elements; the update methods
		/// adjust it and Commit writes it back to that attribute.
		/// </summary>
		private readonly RangeReference link;
		/// <summary>
		/// Set when the kind attribute equals the link kind string; UpdateSources and ApplyUpdate
		/// then leave the link in place when it lies after the range.
		/// </summary>
		private bool isLink;
		/// <summary>
		/// Taken from the name attribute of a macro-kind element, which is then removed; a non-null
		/// label starts the formula as changed.
		/// </summary>
		public readonly string label;
		// If true, the link starts at the owning segment.
		public readonly bool matchesOwner;
		// Formula text builder cache.
		private readonly StringBuilder buffer;
		/// <summary>
		/// One shared empty array for every formula without references, so those formulas allocate
		/// nothing for targets.
		/// </summary>
		private static readonly RangeReference[] NoTargets;
		// Single character fragments.
		private static readonly FieldTemplate.Token[] SingleCharTokens;
		// Expression references defined.
		public readonly bool HasTargets;
		/// <summary>
		/// Key of the placeholder that RenderPart replaces from its values dictionary; null means
		/// no override.
		/// </summary>
		private string overrideValue;
		/// <summary>
		/// The texts that end a run started by '#' in Tokenize, compared by MatchLiteral.
		/// </summary>
		private static readonly string[] Literals;

		static FieldTemplate()
		{
			NoTargets = new RangeReference[0];
			// One literal token per ASCII character, indexed by the character itself.
			SingleCharTokens = new FieldTemplate.Token[128];
			// Each Token constructor clears this scratch builder. A single character passes
			// through Escape unchanged, because its quote handling needs at least two characters.
			StringBuilder scratch = new StringBuilder();
			for ( int index = 0; index < SingleCharTokens.Length; index++ )
			{
				SingleCharTokens[ index ] = new FieldTemplate.Token( ( (char)index ).ToString(), scratch );
			}
			// The error literal SharedStringTable writes (entry 28470) is the only one read elsewhere.
			Literals = new string[] { StringTable.GetString( 28470 ) };
		}

		// Returns true if the formula has been modified.
		public bool IsChanged()
		{
			return this.changed;
		}

		/// <summary>
		/// Reads the kind attribute of the element's parent, the cell a segment takes its Kind
		/// from, or null when the parent has none.
		/// </summary>
		private static string ReadKind( XElement element )
		{
			// Reads from Parent, so the element must have a parent element.
			XAttribute kind = element.Parent.Attribute( XmlNames.KindAttribute );
			return kind != null ? kind.Value : null;
		}

		/// <summary>
		/// Overload for a formula with no owning segment. matchesOwner is then false, OwnerKind
		/// returns null, and RenderRange returns an empty string for any formula that contains
		/// references.
		/// </summary>
		public FieldTemplate( XElement element, string expression, Func<string, PackagePart> resolvePart, Func<Uri, string> partName, PackagePart part, Func<string, bool> isPlaceholder, StringBuilder buffer )
			: this( element, expression, ( PartBuilder.SegmentEntry )null, resolvePart, partName, part, isPlaceholder, buffer )
		{
		}

		/// <summary>
		/// Tokenizes first and then reads the element attributes. The buffer is both the
		/// tokenizer's scratch space and the later render buffer, so whatever it held before the
		/// call is lost.
		/// </summary>
		internal FieldTemplate( XElement element, string expression, PartBuilder.SegmentEntry segment, Func<string, PackagePart> resolvePart, Func<Uri, string> partName, PackagePart part, Func<string, bool> isPlaceholder, StringBuilder buffer )
		{
			this.element = element;
			this.expression = expression;
			this.segment = segment;
			this.part = part;
			this.partName = partName;
			this.buffer = buffer;
			try
			{
				this.tokens = Tokenize( this.expression, resolvePart, part, isPlaceholder, buffer );
			}
			catch ( Exception ex )
			{
				// A tokenizing failure is rethrown with the formula, the part's name and, for an
				// owned formula, the segment location. A KeyNotFoundException keeps its type but
				// not its inner exception; any other exception becomes an ArgumentException that
				// wraps the original.
				string message = segment != null
					? string.Format( StringTable.GetString( 28234 ), this.expression, partName( part.Uri ), segment.Location(), ex.Message )
					: string.Format( StringTable.GetString( 28124 ), this.expression, partName( part.Uri ), ex.Message );
				if ( ex is KeyNotFoundException )
				{
					throw new KeyNotFoundException( message );
				}
				throw new ArgumentException( message, ex );
			}
			XAttribute kind = element.Attribute( XmlNames.KindAttribute );
			bool isMacro = kind != null && kind.Value == StringTable.GetString( 27718 );
			this.isLink = kind != null && kind.Value == StringTable.GetString( 28368 );
			// The target attribute becomes link only for link-kind elements. For other kinds it
			// stays on the element, unless the element is of the macro kind, which removes it.
			XAttribute target = element.Attribute( StringTable.GetString( 4474 ) );
			if ( target != null && this.isLink )
			{
				this.link = RangeReference.ParseQualified( resolvePart, part, target.Value );
			}
			// For the macro kind, the kind, target and name attributes are all stripped from the
			// element, and the name survives only in label.
			if ( isMacro )
			{
				if ( target != null )
				{
					target.Remove();
				}
				kind.Remove();
				XAttribute name = element.Attribute( StringTable.GetString( 10286 ) );
				if ( name != null )
				{
					this.label = name.Value;
					name.Remove();
				}
			}
			// True only when the link's top-left cell is the segment's start column and position, for
			// example a link starting at column 4, row 2 in a segment that starts at column 4,
			// position 2.
			this.matchesOwner = this.isLink && this.link != null && this.segment != null && this.link.GetFirstColumn() == this.segment.Start && this.link.GetFirstRow() == this.segment.GetPosition();
			// targets holds the same RangeReference instances as the tokens, so any in-place
			// change made through targets is seen by BuildText and by the render methods.
			List<RangeReference> found = new List<RangeReference>( 1 );
			foreach ( FieldTemplate.Token token in this.tokens )
			{
				if ( token.reference != null )
				{
					found.Add( token.reference );
				}
			}
			this.HasTargets = found.Count > 0;
			if ( this.HasTargets )
			{
				this.targets = found.ToArray();
			}
			else
			{
				this.targets = NoTargets;
			}
			// Starts as changed in three cases: the segment's Kind equals a table string, or, for
			// an unowned formula, the parent cell's kind attribute equals it, or a macro label was
			// taken. Commit clears that segment Kind.
			this.changed = segment != null && segment.Kind == StringTable.GetString( 28382 )
				|| segment == null && ReadKind( element ) == StringTable.GetString( 28382 )
				|| this.label != null;
		}

		public void SetOverrideValue( string value )
		{
			this.overrideValue = value;
		}

		public string GetOverrideValue()
		{
			return this.overrideValue;
		}

		public bool HasOverrideValue()
		{
			return this.overrideValue != null;
		}

		/// <summary>
		/// RenderRange measures its row and column offsets from this position.
		/// </summary>
		public RangeReference.CellPosition? OwnerKind()
		{
			if ( this.segment != null )
			{
				return this.segment.GetRange();
			}
			return null;
		}

		/// <summary>
		/// Compares the raw keyText of placeholder tokens only. Literals and references never
		/// match, even if their text is the same.
		/// </summary>
		public bool HasNamedToken( string name )
		{
			foreach ( FieldTemplate.Token token in this.tokens )
			{
				if ( token.IsPlaceholder && token.keyText == name )
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// An unowned formula uses its own element's document. An owned one goes through the
		/// segment's owner node to its source document.
		/// </summary>
		public XDocument OwnerDocument()
		{
			if ( this.segment == null )
			{
				return this.element.Document;
			}
			return this.segment.GetOwnerNode().Owner.Source.Document;
		}

		/// <summary>
		/// Builds the formula text for a copy shifted by offset relative to range. References on
		/// other sheets and whole-column references are kept as written; only references on the
		/// range's sheet that lie wholly before or after it are shifted. The shared buffer is reset
		/// first, so the returned string must be taken before any other render call on this
		/// instance.
		/// </summary>
		public string RenderPart( RangeReference range, int offset, Dictionary<string, string> values )
		{
			StringBuilder builder = this.buffer;
			builder.Length = 0;
			PackagePart sheet = range.SheetPart;
			RangeReference reference;
			foreach ( FieldTemplate.Token token in this.tokens )
			{
				reference = token.reference;
				// SheetPart is compared by object identity, so only references resolved to the
				// same PackagePart object as range are candidates for shifting.
				if ( reference != null && ( object )reference.SheetPart == ( object )sheet )
				{
					if ( reference.IsWholeColumns )
					{
						reference.AppendTo( builder );
					}
					else if ( reference.IsBefore( range ) || reference.IsAfter( range ) )
					{
						// A reference wholly outside the range is moved by offset. A reference
						// that touches the range keeps its position.
						reference.AppendReference( offset, builder );
					}
					else if ( reference.IsStartColumnAbsolute || reference.IsEndColumnAbsolute )
					{
						builder.Append( token.text );
					}
					else
					{
						reference.AppendTo( builder );
					}
				}
				else if ( token.IsPlaceholder && token.keyText == this.overrideValue && values != null && values.Count > 0 )
				{
					builder.Append( values[ this.overrideValue ] );
				}
				else
				{
					builder.Append( token.text );
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Counterpart of RenderPart that shifts through AppendOffsetReference and tests the
		/// whole-row and row '$' flags instead of the whole-column and column '$' ones.
		/// </summary>
		public string RenderSegment( RangeReference range, int offset )
		{
			StringBuilder builder = this.buffer;
			builder.Length = 0;
			PackagePart sheet = range.SheetPart;
			foreach ( FieldTemplate.Token token in this.tokens )
			{
				RangeReference reference = token.reference;
				// Plain tokens and references to other sheets are copied as written.
				if ( reference == null || ( object )reference.SheetPart != ( object )sheet )
				{
					builder.Append( token.text );
				}
				else if ( reference.IsWholeRows )
				{
					reference.AppendTo( builder );
				}
				else if ( reference.IsBefore( range ) || reference.IsAfter( range ) )
				{
					reference.AppendOffsetReference( offset, builder );
				}
				else if ( reference.IsStartRowAbsolute || reference.IsEndRowAbsolute )
				{
					builder.Append( token.text );
				}
				else
				{
					reference.AppendTo( builder );
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Renders the formula as if moved from its owning segment cell to (row, column). With the
		/// owner at row 3, column 5, a call with (5, 5) gives rowOffset 2 and columnOffset 0, so
		/// only the row path runs. Without references the text is returned unchanged; with
		/// references but no owner, an empty string is returned.
		/// </summary>
		public string RenderRange( int row, int column )
		{
			if ( !this.HasTargets )
			{
				return this.expression;
			}
			RangeReference.CellPosition? owner = this.OwnerKind();
			if ( !owner.HasValue )
			{
				return string.Empty;
			}
			// Positive offsets mean the target lies below or to the right of the owner cell.
			int rowOffset = row - owner.Value.Row;
			int columnOffset = column - owner.Value.Column;
			StringBuilder builder = this.buffer;
			builder.Length = 0;
			foreach ( FieldTemplate.Token token in this.tokens )
			{
				RangeReference reference = token.reference;
				if ( reference == null )
				{
					builder.Append( token.text );
				}
				else if ( columnOffset == 0 )
				{
					if ( rowOffset == 0 )
					{
						// With both offsets zero, each reference is re-serialized from its current
						// state.
						reference.AppendTo( builder );
					}
					else if ( reference.IsStartRowAbsolute || reference.IsEndRowAbsolute )
					{
						builder.Append( token.text );
					}
					else
					{
						reference.AppendReference( rowOffset, builder );
					}
				}
				else if ( rowOffset == 0 )
				{
					if ( reference.IsStartColumnAbsolute || reference.IsEndColumnAbsolute )
					{
						builder.Append( token.text );
					}
					else
					{
						reference.AppendOffsetReference( columnOffset, builder );
					}
				}
				else
				{
					// When both offsets are non-zero, the column shift is applied first to a separate
					// reference and the row offset is then applied while appending, so the
					// stored reference is left unchanged.
					RangeReference shifted = reference.IsStartColumnAbsolute || reference.IsEndColumnAbsolute ? reference : reference.ShiftColumns( columnOffset );
					if ( reference.IsStartRowAbsolute || reference.IsEndRowAbsolute )
					{
						shifted.AppendTo( builder );
					}
					else
					{
						shifted.AppendReference( rowOffset, builder );
					}
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Row-wise update for both the link and every target. A reference that overlaps the
		/// range's rows is extended down by count, and one lying after the range is resized with
		/// count as the row argument. Any such change marks the formula changed.
		/// </summary>
		public void UpdateTargets( RangeReference range, int count )
		{
			if ( this.link != null )
			{
				if ( this.link.OverlapsRows( range ) )
				{
					this.link.ExtendDown( count );
					this.changed = true;
				}
				else if ( this.link.IsAfter( range ) )
				{
					this.link.ResizeBy( count, 0 );
					this.changed = true;
				}
			}
			foreach ( RangeReference target in this.targets )
			{
				if ( target.OverlapsRows( range ) )
				{
					target.ExtendDown( count );
					this.changed = true;
				}
				else if ( target.IsAfter( range ) )
				{
					target.ResizeBy( count, 0 );
					this.changed = true;
				}
			}
		}

		/// <summary>
		/// Applies only the after-range rule of UpdateTargets; references that overlap the range
		/// are left alone.
		/// </summary>
		public void ApplyToTargets( RangeReference range, int count )
		{
			if ( this.link != null && this.link.IsAfter( range ) )
			{
				this.link.ResizeBy( count, 0 );
				this.changed = true;
			}
			foreach ( RangeReference target in this.targets )
			{
				if ( target.IsAfter( range ) )
				{
					target.ResizeBy( count, 0 );
					this.changed = true;
				}
			}
		}

		/// <summary>
		/// Overlapping references are extended down. Only a link that is not link-kind is moved
		/// when it lies after the range, and targets after the range are never moved here.
		/// </summary>
		public void UpdateSources( RangeReference range, int count )
		{
			if ( this.link != null )
			{
				if ( this.link.OverlapsRows( range ) )
				{
					this.link.ExtendDown( count );
					this.changed = true;
				}
				else if ( !this.isLink && this.link.IsAfter( range ) )
				{
					this.link.ResizeBy( count, 0 );
					this.changed = true;
				}
			}
			foreach ( RangeReference target in this.targets )
			{
				if ( target.OverlapsRows( range ) )
				{
					target.ExtendDown( count );
					this.changed = true;
				}
			}
		}

		/// <summary>
		/// Column counterpart of UpdateSources. A reference covering the range's columns is moved
		/// by count, and an after-range link is resized with count as the column argument only when
		/// it is not link-kind.
		/// </summary>
		public void ApplyUpdate( RangeReference range, int count )
		{
			if ( this.link != null )
			{
				if ( this.link.CoversColumns( range ) )
				{
					this.link.MoveBy( count );
					this.changed = true;
				}
				else if ( !this.isLink && this.link.IsAfter( range ) )
				{
					this.link.ResizeBy( 0, count );
					this.changed = true;
				}
			}
			foreach ( RangeReference target in this.targets )
			{
				if ( target.CoversColumns( range ) )
				{
					target.MoveBy( count );
					this.changed = true;
				}
			}
		}

		/// <summary>
		/// False for an unowned formula or for a range on another part, where the part is compared
		/// by identity.
		/// </summary>
		public bool IsOwnedBy( RangeReference range )
		{
			if ( this.segment == null || ( object )this.part != ( object )range.SheetPart )
			{
				return false;
			}
			return range.ContainsRecord( this.segment );
		}

		/// <summary>
		/// Whole-column references are ignored, so a formula whose only references to the sheet
		/// are whole columns does not count.
		/// </summary>
		public bool ReferencesPart( PackagePart sheet )
		{
			foreach ( RangeReference target in this.targets )
			{
				if ( ( object )target.SheetPart == ( object )sheet && !target.IsWholeColumns )
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Unlike ReferencesPart, whole-column references count here too.
		/// </summary>
		public bool ReferencesAny( HashSet<PackagePart> parts )
		{
			foreach ( RangeReference target in this.targets )
			{
				if ( parts.Contains( target.SheetPart ) )
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Column counterpart of UpdateTargets. Both rules apply to the link regardless of its kind
		/// and to every target.
		/// </summary>
		public void ApplyToSources( RangeReference range, int count )
		{
			if ( this.link != null )
			{
				if ( this.link.CoversColumns( range ) )
				{
					this.link.MoveBy( count );
					this.changed = true;
				}
				else if ( this.link.IsAfter( range ) )
				{
					this.link.ResizeBy( 0, count );
					this.changed = true;
				}
			}
			foreach ( RangeReference target in this.targets )
			{
				if ( target.CoversColumns( range ) )
				{
					target.MoveBy( count );
					this.changed = true;
				}
				else if ( target.IsAfter( range ) )
				{
					target.ResizeBy( 0, count );
					this.changed = true;
				}
			}
		}

		/// <summary>
		/// Only literal tokens whose escaped text equals oldText exactly are swapped; reference
		/// tokens are never touched. The new token is escaped again and clears builder, so the
		/// caller must not rely on the builder's contents.
		/// </summary>
		internal bool ReplaceTokens( string oldText, string newText, StringBuilder builder )
		{
			int replaced = 0;
			for ( int index = 0; index < this.tokens.Count; index++ )
			{
				FieldTemplate.Token token = this.tokens[ index ];
				if ( token.reference == null && token.text == oldText )
				{
					replaced++;
					this.tokens[ index ] = new FieldTemplate.Token( newText, builder );
					this.changed = true;
				}
			}
			return replaced > 0;
		}

		/// <summary>
		/// References on the formula's own part are written bare. References on any other part get
		/// the quoted sheet name from partName and '!' in front, so cross-sheet references survive
		/// in the committed text.
		/// </summary>
		public string BuildText()
		{
			StringBuilder builder = this.buffer;
			builder.Length = 0;
			foreach ( FieldTemplate.Token token in this.tokens )
			{
				if ( token.reference == null )
				{
					builder.Append( token.text );
				}
				else if ( ( object )token.reference.SheetPart == ( object )this.part )
				{
					token.reference.AppendTo( builder );
				}
				else
				{
					string name = this.partName( token.reference.SheetPart.Uri );
					builder.Append( RangeReference.QuoteSheetName( name ) );
					builder.Append( "!" );
					token.reference.AppendTo( builder );
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// With force set, the formula is written even if nothing changed. The link is serialized
		/// and taken out of the buffer before BuildText clears and reuses it.
		/// </summary>
		public void Commit( bool force )
		{
			if ( !force && !this.changed )
			{
				return;
			}
			if ( this.segment != null && this.segment.Kind == StringTable.GetString( 28382 ) )
			{
				this.segment.Kind = null;
			}
			if ( this.link != null )
			{
				StringBuilder builder = this.buffer;
				builder.Length = 0;
				this.link.AppendTo( builder );
				this.element.SetAttributeValue( StringTable.GetString( 4474 ), builder.ToString() );
			}
			this.element.Value = this.BuildText();
		}

		/// <summary>
		/// Recognizes "&lt;=", "&lt;&gt;" and "&gt;=". The caller must ensure index + 1 is in
		/// range; Tokenize checks position + 2 &lt;= length first.
		/// </summary>
		private static bool IsTwoCharOperator( string text, int index )
		{
			if ( text[ index ] == '<' )
			{
				if ( text[ index + 1 ] == '=' )
				{
					return true;
				}
				return text[ index + 1 ] == '>';
			}
			if ( text[ index ] == '>' )
			{
				return text[ index + 1 ] == '=';
			}
			return false;
		}

		/// <summary>
		/// Compares the builder's characters in place, without building a string, and returns the
		/// stored literal instance on a match.
		/// </summary>
		private static string MatchLiteral( StringBuilder text )
		{
			foreach ( string literal in Literals )
			{
				bool match = literal.Length == text.Length;
				for ( int index = 0; match && index < literal.Length; index++ )
				{
					match = literal[ index ] == text[ index ];
				}
				if ( match )
				{
					return literal;
				}
			}
			return null;
		}

		// Returns true if the given text is a number literal.
		public static bool IsNumericLiteral( StringBuilder text )
		{
			// A leading '-' qualifies only when at least one more character follows; the loop
			// below then checks the rest from index 1.
			bool starts;
			if ( text.Length > 0 && text[ 0 ] >= '0' && text[ 0 ] <= '9' )
			{
				starts = true;
			}
			else
			{
				starts = text.Length > 1 && text[ 0 ] == '-';
			}
			if ( !starts )
			{
				return false;
			}
			int index = 1;
			char current = ' ';
			while ( index < text.Length )
			{
				current = text[ index ];
				if ( current == '.' || current == 'e' || current == 'E' )
				{
					break;
				}
				if ( current < '0' || current > '9' )
				{
					return false;
				}
				index++;
			}
			// Digits after the '.' are optional, so "1." is accepted: index stops at 2, which
			// equals the length.
			if ( current == '.' )
			{
				index++;
				while ( index < text.Length )
				{
					current = text[ index ];
					if ( current == 'e' || current == 'E' )
					{
						break;
					}
					if ( current < '0' || current > '9' )
					{
						return false;
					}
					index++;
				}
			}
			// An exponent marker needs at least one following character. For "1e", index stays at
			// the 'e' (1), and the final check 1 == 2 fails. "1.0E+" passes, because a sign with
			// no digits after it still reaches the end.
			if ( ( current == 'e' || current == 'E' ) && text.Length > index + 1 )
			{
				current = text[ ++index ];
				if ( current == '+' || current == '-' )
				{
					index++;
				}
				while ( index < text.Length )
				{
					current = text[ index ];
					if ( current < '0' || current > '9' )
					{
						return false;
					}
					index++;
				}
			}
			// This is treated as a number only if the entire string is exhausted.
			return index == text.Length;
		}

		/// <summary>
		/// Placeholders are taken from values first, then from defaults, and otherwise kept as
		/// written. References on other parts are renamed through the parts map, or through their
		/// own part when it has no entry. References on this part are copied as originally written,
		/// not from their current state.
		/// </summary>
		public string RenderWithMappings( Dictionary<PackagePart, PackagePart> parts, Dictionary<string, string> values, Dictionary<string, string> defaults )
		{
			StringBuilder builder = this.buffer;
			builder.Length = 0;
			string value;
			PackagePart mapped;
			string name;
			foreach ( FieldTemplate.Token token in this.tokens )
			{
				if ( token.IsPlaceholder )
				{
					if ( values.TryGetValue( token.keyText, out value ) )
					{
						builder.Append( value );
						continue;
					}
					if ( defaults.TryGetValue( token.keyText, out value ) )
					{
						builder.Append( value );
						continue;
					}
				}
				else if ( token.reference != null && ( object )token.reference.SheetPart != ( object )this.part )
				{
					if ( !parts.TryGetValue( token.reference.SheetPart, out mapped ) )
					{
						mapped = token.reference.SheetPart;
					}
					name = this.partName( mapped.Uri );
					builder.Append( RangeReference.QuoteSheetName( name ) );
					builder.Append( "!" );
					token.reference.AppendTo( builder );
					continue;
				}
				builder.Append( token.text );
			}
			return builder.ToString();
		}

		// Constructs the list of references and literals within the given formula.
		internal static List<FieldTemplate.Token> Tokenize( string formula, Func<string, PackagePart> resolvePart, PackagePart sheet, Func<string, bool> isPlaceholder, StringBuilder builder )
		{
			// Makes one pass with four modes: double-quoted, single-quoted, bracketed and after
			// '#'. Outside those modes each delimiter flushes the pending text as a token. The
			// builder is cleared by every Token constructor, which is why most flushes do not
			// reset it here.
			int length = formula.Length;
			List<FieldTemplate.Token> list = new List<FieldTemplate.Token>( length / 4 + 1 );
			bool inDouble = false; // "
			bool inSingle = false; // '
			bool inBracket = false; // []
			bool inHash = false; // #field
			int position = 0;
			builder.Length = 0;
			while ( position < length )
			{
				// A doubled quote inside a string is kept as both characters and does not close
				// it. The closing quote emits the whole quoted text as one literal token.
				if ( inDouble == true )
				{
					char current = formula[ position ];
					builder.Append( current );
					// An escape has been specified
					if ( current == '\"' )
					{
						if ( position + 2 <= length && formula[ position + 1 ] == '\"' )
						{
							position++;
						}
						else
						{
							inDouble = false;
							list.Add( new FieldTemplate.Token( builder.ToString(), builder ) );
						}
					} position++;
				}
				else if ( inSingle == true )
				{
					char current = formula[ position ];
					builder.Append( current );
					if ( current == '\'' )
					{
						if ( position + 2 <= length && formula[ position + 1 ] == '\'' )
						{
							position++;
						}
						else
						{
							inSingle = false;
						}
					} position++;
				}
				else if ( inBracket )
				{
					char current = formula[ position ];
					builder.Append( current );
					if ( current == '\'' && position + 1 < length )
					{
						position++;
						builder.Append( formula[ position ] );
					}
					else
					{
						inBracket = !( current == ']' );
						if ( !inBracket )
						{
							list.Add( new FieldTemplate.Token( builder.ToString(), builder ) );
						}
					} position++;
				}
				else if ( inHash )
				{
					builder.Append( formula[ position ] );
					position++;
					string literal = MatchLiteral( builder );
					if ( literal != null )
					{
						inHash = false;
						list.Add( new FieldTemplate.Token( literal, builder ) );
					}
				}
				else
				{
					// Look for '1.0E-%' or  '1.0E+%'
					if ( formula[ position ] == '+' || formula[ position ] == '-' )
					{
						// A sign that makes the fragment read as a number with an exponent (1.0E+) stays
						// in that fragment, so an exponent sign is not split off into an operator.
						builder.Append( formula[ position ] );
						// With "1.0E" pending, "1.0E+" passes and the sign stays in the number.
						// With "A1" pending, "A1+" fails, so the sign is removed again and emitted
						// below as an operator token.
						if ( builder.Length > 2 && IsNumericLiteral( builder ) )
						{
							position++;
							continue;
						}
						builder.Length--;
					} char symbol = formula[ position ];
					// At an opening quote, any pending text is emitted together with the quote as
					// a literal; otherwise the quote starts the builder. Either way the quoted
					// mode is now on.
					inDouble = ( symbol == '"' );
					inSingle = ( symbol == '\'' );
					if ( inDouble || inSingle )
					{
						if ( builder.Length > 0 )
						{
							builder.Append( symbol );
							list.Add( new FieldTemplate.Token( builder.ToString(), builder ) );
						}
						else
						{
							builder.Append( symbol );
						} position++;
					}
					else if ( symbol == '[' )
					{
						// Text just before '[' is parsed as a possible reference or placeholder,
						// and then bracket mode starts with the '['.
						if ( builder.Length > 0 )
						{
							list.Add( new FieldTemplate.Token( builder, resolvePart, sheet, isPlaceholder ) );
							builder.Length = 0;
						} inBracket = true;
						builder.Append( symbol );
						position++;
					}
					else if ( symbol == '#' )
					{
						// Pending text before '#' is emitted as a literal without parsing.
						if ( builder.Length > 0 )
						{
							list.Add( new FieldTemplate.Token( builder.ToString(), builder ) );
						} inHash = true;
						builder.Append( symbol );
						position++;
					}
					else if ( symbol == '{' )
					{
						// Text before '{' is emitted as a literal, not parsed.
						if ( builder.Length > 0 )
						{
							list.Add( new FieldTemplate.Token( builder.ToString(), builder ) );
						}
						list.Add( SingleCharTokens[ '{' ] );
						position++;
					}
					else if ( symbol == ';' || symbol == '}' )
					{
						if ( builder.Length > 0 )
						{
							list.Add( new FieldTemplate.Token( builder, resolvePart, sheet, isPlaceholder ) );
						}
						list.Add( SingleCharTokens[ symbol ] );
						position++;
					}
					else
					{
						if ( char.IsWhiteSpace( symbol ) )
						{
							if ( builder.Length > 0 )
							{
								list.Add( new FieldTemplate.Token( builder, resolvePart, sheet, isPlaceholder ) );
							}
							// Preserve multiple spaces and tabs as we will join fragments back without separator.
							int start = position;
							position++;
							for ( ; position < length && char.IsWhiteSpace( formula[ position ] ); position++ )
							{
							}
							list.Add( new FieldTemplate.Token( formula.Substring( start, position - start ), builder ) );
							builder.Length = 0;
						}
						else if ( position + 2 <= length && IsTwoCharOperator( formula, position ) )
						{
							if ( builder.Length > 0 )
							{
								list.Add( new FieldTemplate.Token( builder, resolvePart, sheet, isPlaceholder ) );
							}
							list.Add( new FieldTemplate.Token( formula.Substring( position, 2 ), builder ) );
							position += 2;
						}
						else if ( "+-*/^&=<>? ".IndexOf( symbol ) != -1 || symbol == '%' )
						{
							if ( builder.Length > 0 )
							{
								list.Add( new FieldTemplate.Token( builder, resolvePart, sheet, isPlaceholder ) );
							}
							list.Add( SingleCharTokens[ symbol ] );
							position++;
						}
						else if ( symbol == '(' )
						{
							// Text right before '(' is emitted as a literal and never parsed as a
							// reference or placeholder.
							if ( builder.Length > 0 )
							{
								list.Add( new FieldTemplate.Token( builder.ToString(), builder ) );
								builder.Length = 0;
							}
							list.Add( SingleCharTokens[ '(' ] );
							position++;
						}
						else if ( symbol == ',' || symbol == ')' )
						{
							// ',' and ')' end an argument, so the pending text is parsed as a
							// fragment.
							if ( builder.Length > 0 )
							{
								list.Add( new FieldTemplate.Token( builder, resolvePart, sheet, isPlaceholder ) );
							}
							list.Add( SingleCharTokens[ symbol ] );
							position++;
						}
						else
						{
							builder.Append( formula[ position ] );
							position++;
						}
					}
				}
			}
			// Whatever remains is parsed as a fragment, including an unclosed quote, bracket or
			// '#' run.
			if ( builder.Length > 0 )
			{
				list.Add( new FieldTemplate.Token( builder, resolvePart, sheet, isPlaceholder ) );
			}
			return list;
		}

		/// <summary>
		/// text is what gets written back, while keyText is the raw fragment used for placeholder
		/// lookups. Because Token is a struct, each list holds its own copy of a shared
		/// SingleCharTokens entry.
		/// </summary>
		internal struct Token
		{
			// Formula fragment evaluation value.
			public readonly string keyText;
			// Formula fragment as presented in formula string.
			public readonly string text;
			// If true, the fragment is a literal.
			public readonly bool IsPlain;
			// Resolved reference if the fragment is a reference.
			public readonly RangeReference reference;
			// Value placeholder
			public readonly bool IsPlaceholder;

			// Constructs a clone of the given fragment, with an additional destination reference.
			internal Token( FieldTemplate.Token source, RangeReference reference )
			{
				this.keyText = source.keyText;
				this.text = source.text;
				this.IsPlain = source.IsPlain;
				this.reference = reference;
				this.IsPlaceholder = source.IsPlaceholder;
			}

			// Constructs a new literal fragment.
			internal Token( string value, StringBuilder builder )
			{
				// keyText keeps the raw value and text holds the escaped form. The builder is
				// cleared at the end, so value must already have been copied out of it.
				this.keyText = value;
				this.text = Escape( value, builder );
				this.IsPlain = true;
				this.reference = null;
				this.IsPlaceholder = false;
				builder.Length = 0;
			}

			// Constructs a new formula fragment.
			internal Token( StringBuilder builder, Func<string, PackagePart> resolvePart, PackagePart sheet, Func<string, bool> isPlaceholder )
			{
				this.keyText = builder.ToString();
				if ( FieldTemplate.IsNumericLiteral( builder ) )
				{
					this.IsPlain = true;
					this.reference = null;
					this.IsPlaceholder = false;
					// Numbers are never escaped.
					this.text = this.keyText;
				}
				else
				{
					bool placeholder = isPlaceholder( this.keyText );
					if ( placeholder )
					{
						// Placeholder
						this.IsPlain = false;
						this.reference = null;
						this.IsPlaceholder = true;
					}
					else if ( this.keyText.Length > 1 )
					{
						// A text that does not parse stays a plain token. A reference token's text
						// is still the escaped original, which RenderPart and RenderRange fall
						// back to.
						RangeReference parsed = RangeReference.ParseQualified( resolvePart, sheet, this.keyText );
						this.IsPlain = parsed == null;
						this.reference = parsed;
						this.IsPlaceholder = false;
					}
					else
					{
						this.IsPlain = true;
						this.reference = null;
						this.IsPlaceholder = false;
					} this.text = Escape( this.keyText, builder );
				} builder.Length = 0;
			}

			// Escapes a string for presentation.
			private static string Escape( string value, StringBuilder builder )
			{
				// Only text both opening and closing with the same quote and holding another quote
				// inside is rewritten. For "a""b" each inner quote becomes &quot;, giving
				// "a&quot;&quot;b".
				int last = value.Length - 1;
				if ( value.Length > 1 && value[ 0 ] == '"' && value[ last ] == '"' && value.IndexOf( '"', 1 ) != last )
				{
					builder.Length = 0;
					builder.Append( '"' );
					int end = value.IndexOf( '"', 1 );
					int start = 1;
					while ( end != last )
					{
						builder.Append( value, start, end - start );
						start = end + 1;
						builder.Append( "&quot;" );
						end = value.IndexOf( '"', start );
					}
					builder.Append( value, start, end - start );
					builder.Append( '"' );
					return builder.ToString();
				}
				// A single-quoted value with inner quotes has each inner quote replaced by a table
				// string; any other value is returned as it is.
				if ( value.Length <= 1 || value[ 0 ] != '\'' || value[ last ] != '\'' || value.IndexOf( '\'', 1 ) == last )
				{
					// Only escape quotes if mixed.
					return value;
				}
				builder.Length = 0;
				builder.Append( '\'' );
				int position = value.IndexOf( '\'', 1 );
				int from = 1;
				while ( position != last )
				{
					builder.Append( value, from, position - from );
					from = position + 1;
					builder.Append( StringTable.GetString( 564 ) );
					position = value.IndexOf( '\'', from );
				}
				builder.Append( value, from, position - from );
				builder.Append( '\'' );
				return builder.ToString();
			}
		}
	}
}
