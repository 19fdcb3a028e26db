/*
 * Parses, stores and writes back spreadsheet cell and range references such as B3, $A$1:C9, C:E or
 * 3:7, with an optional sheet prefix before '!'. The CellPart struct scans the text of one cell.
 * The constructors turn a pair of CellParts into numeric bounds: rows as written, and columns as
 * zero-based indexes into a static table of letter names. The Append methods turn those bounds
 * back into formula text, optionally shifting rows or columns. ExtendToLastRow, ResizeBy,
 * ExtendDown and MoveBy change bounds in place, while ShiftRows, ShiftColumns and Union build new
 * instances and BoundWith may return this; sheet-name quoting results sit in a static concurrent
 * cache shared by all threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Text;


namespace Templating
{
	// A reference to a cell or range of cells in a spreadsheet.
internal sealed partial class RangeReference
{
	/// <summary>
	/// Fills the column-name table in index order, so a name's array position is its column index:
	/// A..Z take 0..25, AA..ZZ take 26..701 and AAA..ZZZ take 702..18277, which is why the array
	/// holds 26 + 676 + 17576 = 18278 entries.
	/// </summary>
	static RangeReference()
	{
		RangeReference.quotedNames = new ConcurrentDictionary<string, string>();
		RangeReference.Unbounded = new RangeReference.CellPosition(-1, -1);
		string[] array = new string[18278];
		int next = 0;
		for (char c = 'A'; c <= 'Z'; c++)
		{
			array[next++] = c.ToString();
		}
		for (char i = 'A'; i <= 'Z'; i++)
		{
			for (char j = 'A'; j <= 'Z'; j++)
			{
				array[next++] = new string(new char[] { i, j });
			}
		}
		for (char i = 'A'; i <= 'Z'; i++)
		{
			for (char j = 'A'; j <= 'Z'; j++)
			{
				for (char c = 'A'; c <= 'Z'; c++)
				{
					array[next++] = new string(new char[] { i, j, c });
				}
			}
		}
		RangeReference.columnNames = array;
		RangeReference.columnCount = array.Length;
	}

	public string GetStartCell()
	{
		return this.startCell;
	}

	private void SetStartCell(string value)
	{
		this.startCell = value;
	}

	public int GetFirstRow()
	{
		return this.firstRow;
	}

	private void SetFirstRow(int value)
	{
		this.firstRow = value;
	}

	public string GetEndCell()
	{
		return this.endCell;
	}

	private void SetEndCell(string value)
	{
		this.endCell = value;
	}

	public int GetLastRow()
	{
		return this.lastRow;
	}

	private void SetLastRow(int value)
	{
		this.lastRow = value;
	}

	public int GetFirstColumn()
	{
		return this.firstColumn;
	}

	private void SetFirstColumn(int value)
	{
		this.firstColumn = value;
	}

	public int GetLastColumn()
	{
		return this.lastColumn;
	}

	private void SetLastColumn(int value)
	{
		this.lastColumn = value;
	}

	/// <summary>
	/// Both bounds are inclusive, so C:E with indexes 2..4 gives 3; RowCount works the same way on
	/// rows.
	/// </summary>
	public int ColumnSpan()
	{
		return this.GetLastColumn() - this.GetFirstColumn() + 1;
	}

	public int RowCount()
	{
		return this.GetLastRow() - this.GetFirstRow() + 1;
	}

	/// <summary>
	/// Makes a plain range with every '$' flag off and neither whole-row nor whole-column set.
	/// </summary>
	public RangeReference(PackagePart sheetPart, string startCell, int firstRow, string endCell, int lastRow)
		: this(sheetPart, false, false, false, false, startCell, firstRow, false, false, endCell, lastRow)
	{
	}

	/// <summary>
	/// Builds a range from two parsed cells: letters only give a whole-column range, numbers only a
	/// whole-row one, and each '$' sets the flag that AppendTo writes back in its place.
	/// </summary>
	internal RangeReference(PackagePart sheetPart, RangeReference.CellPart start, RangeReference.CellPart end)
		: this(sheetPart, start.IsRowUnspecified(), start.IsColumnUnspecified(), start.IsColumnAbsolute, start.IsRowAbsolute, start.ColumnName(), start.Row, end.IsColumnAbsolute, end.IsRowAbsolute, end.ColumnName(), end.Row)
	{
	}

	/// <summary>
	/// ShiftRows, ShiftColumns, Union, BoundWith and the other constructors all end here, where the
	/// numeric bounds are derived from the flags and the column names.
	/// </summary>
	public RangeReference(PackagePart sheetPart, bool isWholeColumns, bool isWholeRows, bool isStartColumnAbsolute, bool isStartRowAbsolute, string startCell, int firstRow, bool isEndColumnAbsolute, bool isEndRowAbsolute, string endCell, int lastRow)
	{
		this.SheetPart = sheetPart;
		this.IsWholeColumns = isWholeColumns;
		this.IsWholeRows = isWholeRows;
		this.IsStartColumnAbsolute = isStartColumnAbsolute;
		this.IsStartRowAbsolute = isStartRowAbsolute;
		this.SetStartCell(startCell);
		// The int passed as firstRow is the number written after the letters of startCell, as
		// AppendTo shows. When IsWholeColumns is set, that number is ignored and the span is
		// fixed at 0..1048576.
		this.SetFirstRow(isWholeColumns ? 0 : firstRow);
		this.IsEndColumnAbsolute = isEndColumnAbsolute;
		this.IsEndRowAbsolute = isEndRowAbsolute;
		this.SetEndCell(endCell);
		this.SetLastRow((isWholeColumns ? 1048576 : lastRow));
		// The firstColumn/lastColumn pair holds the zero-based letter index of the start and end cells.
		// When IsWholeRows is set, it spans every name in the table, 0..18277, whatever
		// the cells say.
		this.SetFirstColumn((isWholeRows ? 0 : RangeReference.ColumnIndex(this.GetStartCell())));
		// ColumnIndex is skipped for whole-row ranges because the CellPart constructor passes an
		// empty column name for digit-only references, and ColumnIndex would read name[0] of an
		// empty string.
		this.SetLastColumn((isWholeRows ? (RangeReference.columnCount - 1) : RangeReference.ColumnIndex(this.GetEndCell())));
	}

	/// <summary>
	/// Uses only the four numeric bounds, matching what IsSameRange compares; those fields change
	/// when ExtendToLastRow, ResizeBy, ExtendDown or MoveBy run, so an instance's hash changes with
	/// them.
	/// </summary>
	public override int GetHashCode()
	{
		return this.GetFirstColumn() ^ this.GetLastColumn() ^ this.GetFirstRow() ^ this.GetLastRow();
	}

	public override bool Equals(object obj)
	{
		// Delegates to IsSameRange, so sheet parts are compared by reference and the '$' flags
		// play no part.
		if (obj is RangeReference)
		{
			return ((RangeReference)obj).IsSameRange(this);
		}
		return false;
	}

	/// <summary>
	/// For a whole-column range the constructor resets rows to 0..1048576, so the shift has no
	/// effect there. Example: A2:B4 with offset 3 gives A5:B7.
	/// </summary>
	public RangeReference ShiftRows(int offset)
	{
		return new RangeReference(this.SheetPart, this.IsWholeColumns, this.IsWholeRows, this.IsStartColumnAbsolute, this.IsStartRowAbsolute, this.GetStartCell(), this.GetFirstRow() + offset, this.IsEndColumnAbsolute, this.IsEndRowAbsolute, this.GetEndCell(), this.GetLastRow() + offset);
	}

	public RangeReference ShiftColumns(int offset)
	{
		// Names are rebuilt from index plus offset through ColumnNameAt, which clamps indexes
		// above 18277 to ZZZ and throws for a negative index. Example: B1:C1 with offset 2 gives
		// indexes 3..4, named D and E.
		return new RangeReference(this.SheetPart, this.IsWholeColumns, this.IsWholeRows, this.IsStartColumnAbsolute, this.IsStartRowAbsolute, RangeReference.ColumnNameAt(this.GetFirstColumn() + offset), this.GetFirstRow(), this.IsEndColumnAbsolute, this.IsEndRowAbsolute, RangeReference.ColumnNameAt(this.GetLastColumn() + offset), this.GetLastRow());
	}

	internal static RangeReference Parse(PackagePart sheetPart, string reference)
	{
		// Accepts one cell or two cells joined by a single ':'; a second ':' throws
		// ArgumentOutOfRangeException, and CellPart throws ArgumentException for malformed cell
		// text.
		int colon = reference.IndexOf(':');
		if (colon == -1)
		{
			// A lone cell becomes both corners, so C alone (letters only, Row -1) yields the
			// whole-column range C:C and 7 alone yields 7:7.
			RangeReference.CellPart cell = new RangeReference.CellPart(reference, 0, reference.Length, true);
			return new RangeReference(sheetPart, cell, cell);
		}
		if (reference.LastIndexOf(':') != colon)
		{
			throw new ArgumentOutOfRangeException(StringTable.jbq(38884) + reference);
		}
		RangeReference.CellPart start = new RangeReference.CellPart(reference, 0, colon, true);
		RangeReference.CellPart end = new RangeReference.CellPart(reference, colon + 1, reference.Length, true);
		return new RangeReference(sheetPart, start, end);
	}

	internal static RangeReference ParseQualified(Func<string, PackagePart> findPart, PackagePart sheetPart, string reference)
	{
		// Like Parse, but problems give null instead of an exception, and an optional sheet prefix
		// is resolved through findPart. The first cell runs from just after the last '!' to the
		// ':' or the end, the second from after the ':' to the end.
		int colon = reference.IndexOf(':');
		int cellStart = 0;
		int cellEnd;
		if (colon == -1)
		{
			cellEnd = reference.Length;
		}
		else
		{
			int lastColon = reference.LastIndexOf(':');
			if (colon != lastColon)
			{
				return null;
			}
			cellEnd = colon;
		}
		int separator = reference.LastIndexOf('!');
		PackagePart part = sheetPart;
		if (separator != -1)
		{
			cellStart = separator + 1;
			// A quoted prefix drops its first character and the one just before '!': for 'My
			// Sheet'!A1 the '!' is at 10, so Substring(1, 8) yields My Sheet. An empty prefix, as
			// in !A1, keeps sheetPart.
			string text = ((separator > 2 && reference[0] == '\'') ? reference.Substring(1, separator - 2) : reference.Substring(0, separator));
			part = ((text.Length == 0) ? sheetPart : findPart(text));
		}
		RangeReference.CellPart start = new RangeReference.CellPart(reference, cellStart, cellEnd, false);
		if (!start.IsValid)
		{
			return null;
		}
		if (colon == -1)
		{
			return new RangeReference(part, start, start);
		}
		RangeReference.CellPart end = new RangeReference.CellPart(reference, colon + 1, reference.Length, false);
		if (!end.IsValid)
		{
			return null;
		}
		return new RangeReference(part, start, end);
	}

	internal static RangeReference ParseArea(PackagePart sheetPart, string reference)
	{
		// With no '!', separator is -1, so parsing starts at index 0. The ':' search begins
		// after the sheet prefix.
		int separator = reference.LastIndexOf('!');
		// Any sheet prefix is skipped and the range is always attached to the given sheetPart;
		// malformed cells throw from CellPart.
		int colon = reference.IndexOf(':', separator + 1);
		if (colon != -1)
		{
			return new RangeReference(sheetPart, new RangeReference.CellPart(reference, separator + 1, colon, true), new RangeReference.CellPart(reference, colon + 1, reference.Length, true));
		}
		RangeReference.CellPart cell = new RangeReference.CellPart(reference, separator + 1, reference.Length, true);
		return new RangeReference(sheetPart, cell, cell);
	}

	/// <summary>
	/// The list must not be empty, because element 0 seeds the bounds. Minimums always take part. A
	/// maximum from a whole-column or whole-row range only counts when the matching include flag is set.
	/// </summary>
	internal static RangeReference Union(List<RangeReference> references, bool includeWholeColumns, bool includeWholeRows)
	{
		// The list must have at least one element. Element 0 is read again by the foreach, which
		// changes nothing since min and max are idempotent. Example: A2:B5 with C1:C3 gives
		// columns 0..2 and rows 1..5, so A1:C5; a whole-column D:D adds its 1048576 last row only
		// when includeWholeColumns is set.
		RangeReference first = references[0];
		int minColumn = first.GetFirstColumn();
		int minRow = first.GetFirstRow();
		int maxColumn = minColumn;
		int maxRow = minRow;
		foreach (RangeReference reference in references)
		{
			int firstColumn = reference.GetFirstColumn();
			if (firstColumn < minColumn)
			{
				minColumn = firstColumn;
			}
			int firstRow = reference.GetFirstRow();
			if (firstRow < minRow)
			{
				minRow = firstRow;
			}
			int lastColumn = reference.GetLastColumn();
			if (lastColumn > maxColumn && (includeWholeRows || !reference.IsWholeRows))
			{
				maxColumn = lastColumn;
			}
			int lastRow = reference.GetLastRow();
			if (lastRow > maxRow && (includeWholeColumns || !reference.IsWholeColumns))
			{
				maxRow = lastRow;
			}
		}
		// The result is always a plain range with no '$' flags and no whole-row or whole-column
		// flag, even when every input had one.
		return new RangeReference(first.SheetPart, false, false, false, false, RangeReference.ColumnNameAt(minColumn), minRow, false, false, RangeReference.ColumnNameAt(maxColumn), maxRow);
	}

	/// <summary>
	/// Adds this instance to the caller's list, so the list grows by one on each call that passes
	/// the early return. The widest column span over the list is passed by ref to
	/// index.GetExtentRange together with this range's last row, and whatever it leaves is used;
	/// the rows always come from this range.
	/// </summary>
	internal RangeReference BoundWith(List<RangeReference> references, PartIndex index)
	{
		PackagePart part = this.SheetPart;
		if (references.Count == 0 && !index.HasEntries(part))
		{
			// With nothing to merge and no entries for the sheet in index, the same instance comes
			// back, not a copy.
			return this;
		}
		references.Add(this);
		int column = references.Min((RangeReference r) => r.GetFirstColumn());
		int endColumn = references.Max((RangeReference r) => r.GetLastColumn());
		index.GetExtentRange(part, this.GetLastRow(), ref column, ref endColumn);
		return new RangeReference(part, RangeReference.ColumnNameAt(column), this.GetFirstRow(), RangeReference.ColumnNameAt(endColumn), this.GetLastRow());
	}

	// @sb     String builder, accumulates formula as it is being constructed.
	// @offset Offset to apply to row part of references.
	public void AppendReference(int offset, StringBuilder builder)
	{
		// Whole-column ranges have no number to offset, so they are written unchanged.
		if (this.IsWholeColumns)
		{
			this.AppendTo(builder);
			return;
		}
		if (this.IsStartColumnAbsolute)
		{
			builder.Append('$');
		}
		builder.Append(this.GetStartCell());
		// A single cell is written once when both corners match in position and in flags.
		// Whole-row ranges are left out of this case so that 3:3 still prints both numbers.
		if (this.GetFirstColumn() == this.GetLastColumn() && this.GetFirstRow() == this.GetLastRow() && this.IsStartColumnAbsolute == this.IsEndColumnAbsolute && this.IsStartRowAbsolute == this.IsEndRowAbsolute && !this.IsWholeRows)
		{
			if (this.IsStartRowAbsolute)
			{
				builder.Append('$');
			}
			// Example: $A$2 with offset 5 stays $A$2, while A2 becomes A7.
			builder.Append(this.IsStartRowAbsolute ? this.GetFirstRow() : this.GetFirstRow() + offset);
			return;
		}
		// Absolute rows keep their number and relative rows move by offset: A2:$B$3 with offset 5
		// writes A7:$B$3, and whole-row 3:7 with offset 2 writes 5:9 because its cell names are
		// empty.
		if (this.IsStartRowAbsolute)
		{
			builder.Append('$');
			builder.Append(this.GetFirstRow());
		}
		else
		{
			builder.Append(this.GetFirstRow() + offset);
		}
		builder.Append(':');
		if (this.IsEndColumnAbsolute)
		{
			builder.Append('$');
		}
		builder.Append(this.GetEndCell());
		if (this.IsEndRowAbsolute)
		{
			builder.Append('$');
			builder.Append(this.GetLastRow());
		}
		else
		{
			builder.Append(this.GetLastRow() + offset);
		}
	}

	// @sb     String builder that accumulates formula as it is being constructed.
	// @offset Offset to apply to column part of references.
	public void AppendOffsetReference(int offset, StringBuilder builder)
	{
		// Whole-row ranges have no letters to move, so they are written unchanged.
		if (this.IsWholeRows)
		{
			this.AppendTo(builder);
			return;
		}
		if (this.IsStartColumnAbsolute)
		{
			builder.Append('$');
		}
		// Column letters move by offset whether or not they carry '$', and rows are written as
		// stored: B2:C4 with offset 1 writes C2:D4, and whole-column B:C writes C:D. A negative
		// sum throws in ColumnNameAt.
		builder.Append(RangeReference.ColumnNameAt(this.GetFirstColumn() + offset));
		if (this.IsWholeColumns)
		{
			builder.Append(':');
			if (this.IsEndColumnAbsolute)
			{
				builder.Append('$');
			}
			builder.Append(RangeReference.ColumnNameAt(this.GetLastColumn() + offset));
			return;
		}
		if (this.IsStartRowAbsolute)
		{
			builder.Append('$');
		}
		builder.Append(this.GetFirstRow());
		if (this.GetFirstColumn() == this.GetLastColumn() && this.GetFirstRow() == this.GetLastRow() && this.IsStartColumnAbsolute == this.IsEndColumnAbsolute && this.IsStartRowAbsolute == this.IsEndRowAbsolute)
		{
			return;
		}
		builder.Append(':');
		if (this.IsEndColumnAbsolute)
		{
			builder.Append('$');
		}
		builder.Append(RangeReference.ColumnNameAt(this.GetLastColumn() + offset));
		if (this.IsEndRowAbsolute)
		{
			builder.Append('$');
		}
		builder.Append(this.GetLastRow());
	}

	public void AppendTo(StringBuilder builder)
	{
		// Writes the range as parsed, with '$' in each flagged position and no shifting;
		// whole-column ranges print only letters (C:E) and whole-row ranges only numbers (3:7).
		if (this.IsWholeColumns)
		{
			if (this.IsStartColumnAbsolute)
			{
				builder.Append('$');
			}
			builder.Append(this.GetStartCell());
			builder.Append(':');
			if (this.IsEndColumnAbsolute)
			{
				builder.Append('$');
			}
			builder.Append(this.GetEndCell());
			return;
		}
		if (this.IsWholeRows)
		{
			if (this.IsStartRowAbsolute)
			{
				builder.Append('$');
			}
			builder.Append(this.GetFirstRow());
			builder.Append(':');
			if (this.IsEndRowAbsolute)
			{
				builder.Append('$');
			}
			builder.Append(this.GetLastRow());
			return;
		}
		if (this.IsStartColumnAbsolute)
		{
			builder.Append('$');
		}
		builder.Append(this.GetStartCell());
		if (this.IsStartRowAbsolute)
		{
			builder.Append('$');
		}
		builder.Append(this.GetFirstRow());
		// A one-cell range prints once, e.g. $B$2, but $B$2:B2 keeps both halves because the flags
		// differ.
		if (this.GetFirstColumn() == this.GetLastColumn() && this.GetFirstRow() == this.GetLastRow() && this.IsStartColumnAbsolute == this.IsEndColumnAbsolute && this.IsStartRowAbsolute == this.IsEndRowAbsolute)
		{
			return;
		}
		builder.Append(':');
		if (this.IsEndColumnAbsolute)
		{
			builder.Append('$');
		}
		builder.Append(this.GetEndCell());
		if (this.IsEndRowAbsolute)
		{
			builder.Append('$');
		}
		builder.Append(this.GetLastRow());
	}

	// Returns the sheet name as it would appear in a formula, quoted when needed.
	public static string QuoteSheetName(string name)
	{
		string text;
		// Results are cached per raw name; two threads asking at once may both compute, but they
		// store the same text.
		if (RangeReference.quotedNames.TryGetValue(name, out text))
		{
			return text;
		}
		RangeReference.CellPart cell = new RangeReference.CellPart(name, 0, name.Length, false);
		bool quote;
		// A name that reads as a valid cell with a row, such as A1 or AB12, is quoted so it is not
		// taken as a reference; letters alone such as AB have Row -1 and pass this test.
		if (cell.IsValid && cell.Row > 0)
		{
			quote = true;
		}
		else if (name.Length > 0 && !char.IsLetter(name[0]) && name[0] != '_')
		{
			// Reached when the first character is neither a letter nor '_', as in a name that
			// starts with a digit.
			quote = true;
		}
		else
		{
			// Otherwise any character flagged by NeedsQuoting, such as a space or '-', forces
			// quotes. An empty name passes all three tests and comes back unquoted.
			quote = name.Any(RangeReference.NeedsQuoting);
		}
		if (quote)
		{
			// The name is wrapped in one string-table value, after each occurrence of that value
			// inside it is replaced by a second one.
			text = StringTable.jbq(558) + name.Replace(StringTable.jbq(558), StringTable.jbq(564)) + StringTable.jbq(558);
		}
		else
		{
			text = name;
		}
		RangeReference.quotedNames[name] = text;
		return text;
	}

	public void AppendFullName(StringBuilder builder)
	{
		// Unlike AppendTo, always puts '$' between the column letters and the row and ignores the
		// absolute flags. The single-cell case is decided by position alone; the prefix and
		// separator come from the string table.
		builder.Append(StringTable.jbq(38926));
		if (this.IsWholeColumns)
		{
			builder.Append(this.GetStartCell()).Append(StringTable.jbq(38934)).Append(this.GetEndCell());
			return;
		}
		if (this.IsWholeRows)
		{
			builder.Append(this.GetFirstRow()).Append(StringTable.jbq(38934)).Append(this.GetLastRow());
			return;
		}
		builder.Append(this.GetStartCell()).Append('$').Append(this.GetFirstRow());
		if (this.GetFirstColumn() == this.GetLastColumn() && this.GetFirstRow() == this.GetLastRow())
		{
			return;
		}
		builder.Append(StringTable.jbq(38934)).Append(this.GetEndCell()).Append('$').Append(this.GetLastRow());
	}

	public void ExtendToLastRow(int count)
	{
		// Makes the range span count rows ending count - 1 past its current last row: A5:B5 with
		// count 3 moves the last row to 7. The result is capped at 1048576 with no lower bound, so
		// count 0 pulls the last row up by one.
		if (this.IsWholeColumns)
		{
			return;
		}
		this.SetLastRow(this.GetLastRow() + (count - 1));
		if (this.GetLastRow() > 1048576)
		{
			this.SetLastRow(1048576);
		}
	}

	public void ResizeBy(int rows, int columns)
	{
		// Moves only the last row and last column, keeping the first corner: A1:B2 resized by 2
		// rows and 1 column becomes A1:C4. Rows are capped at 1048576 and columns at 18277 (ZZZ);
		// whole-column ranges skip the row change and whole-row ranges skip the column change.
		if (!this.IsWholeColumns)
		{
			this.SetLastRow(this.GetLastRow() + rows);
			if (this.GetLastRow() > 1048576)
			{
				this.SetLastRow(1048576);
			}
		}
		if (this.IsWholeRows)
		{
			return;
		}
		this.SetLastColumn(this.GetLastColumn() + columns);
		if (this.GetLastColumn() >= RangeReference.columnCount)
		{
			this.SetLastColumn(RangeReference.columnCount - 1);
		}
		// endCell is renamed from the new index so AppendTo writes the new end letters.
		this.SetEndCell(RangeReference.ColumnNameAt(this.GetLastColumn()));
	}

	public void ExtendDown(int offset)
	{
		// Moves both row bounds by offset in place, each capped at 1048576 on its own: A2:A4 with
		// offset 3 becomes A5:A7. Unlike ShiftRows, no new instance is built.
		if (this.IsWholeColumns)
		{
			return;
		}
		this.SetFirstRow(this.GetFirstRow() + offset);
		if (this.GetFirstRow() > 1048576)
		{
			this.SetFirstRow(1048576);
		}
		this.SetLastRow(this.GetLastRow() + offset);
		if (this.GetLastRow() > 1048576)
		{
			this.SetLastRow(1048576);
		}
	}

	public void MoveBy(int offset)
	{
		// Moves both column bounds in place and renames both cells from the new indexes. Only the
		// last column is clamped to 18277; a negative first column makes ColumnNameAt throw after
		// both indexes have already changed.
		if (this.IsWholeRows)
		{
			return;
		}
		this.SetFirstColumn(this.GetFirstColumn() + offset);
		this.SetLastColumn(this.GetLastColumn() + offset);
		if (this.GetLastColumn() >= RangeReference.columnCount)
		{
			this.SetLastColumn(RangeReference.columnCount - 1);
		}
		this.SetStartCell(RangeReference.ColumnNameAt(this.GetFirstColumn()));
		this.SetEndCell(RangeReference.ColumnNameAt(this.GetLastColumn()));
	}

	/// <summary>
	/// Compares the cell's Row with the numeric bounds and its Column with the letter-index
	/// bounds.
	/// </summary>
	public bool ContainsCell(RangeReference.CellPart cell)
	{
		// A letters-only CellPart has Row -1, below any first row of 0 or more, so it is never
		// contained.
		if (cell.Row >= this.GetFirstRow())
		{
			return (cell.Row <= this.GetLastRow()) && (cell.Column >= this.GetFirstColumn()) && (cell.Column <= this.GetLastColumn());
		}
		return false;
	}

	public bool ContainsPosition(RangeReference.CellPosition position)
	{
		// The same bounds test as ContainsCell, for a CellPosition; CellPosition.Intersects runs
		// the same check from the position's side.
		if (position.Row >= this.GetFirstRow())
		{
			return (position.Row <= this.GetLastRow()) && (position.Column >= this.GetFirstColumn()) && (position.Column <= this.GetLastColumn());
		}
		return false;
	}

	internal bool ContainsRecord(PartBuilder.SegmentEntry entry)
	{
		// The entry's GetPosition is compared as a row and its Start as a column index.
		return (entry.GetPosition() >= this.GetFirstRow()) && (entry.GetPosition() <= this.GetLastRow()) && (entry.Start >= this.GetFirstColumn()) && (entry.Start <= this.GetLastColumn());
	}

	public bool IsBefore(RangeReference other)
	{
		// True only when both ranges share the same PackagePart instance and this one lies
		// entirely within other: A2:B3 against A1:C5 passes every bound test.
		if ((object)this.SheetPart != other.SheetPart || this.GetLastRow() > other.GetLastRow() || this.GetFirstRow() < other.GetFirstRow() || this.GetFirstColumn() < other.GetFirstColumn())
		{
			return false;
		}
		return this.GetLastColumn() <= other.GetLastColumn();
	}

	public bool IsAfter(RangeReference other)
	{
		// True when the two ranges on the same part share at least one cell, tested as overlapping
		// row intervals and overlapping column intervals: A1:B2 and B2:C3 meet at B2.
		if ((object)this.SheetPart != other.SheetPart || this.GetLastRow() < other.GetFirstRow())
		{
			return false;
		}
		if (this.GetFirstRow() <= other.GetLastRow() && this.GetFirstColumn() <= other.GetLastColumn())
		{
			return this.GetLastColumn() >= other.GetFirstColumn();
		}
		return false;
	}

	public bool OverlapsColumns(RangeReference other)
	{
		// Only the row intervals are compared and columns are ignored, so A1:A5 and Z3:Z9 on the
		// same part give true.
		if ((object)this.SheetPart == other.SheetPart)
		{
			return (other.GetFirstRow() <= this.GetLastRow()) && (this.GetFirstRow() <= other.GetLastRow());
		}
		return false;
	}

	public bool OverlapsRows(RangeReference other)
	{
		if ((object)this.SheetPart == other.SheetPart)
		{
			// True when this range starts below other's last row and their column intervals meet:
			// A6:B7 against B1:C5 is true.
			return (this.GetFirstRow() > other.GetLastRow()) && (this.GetFirstColumn() <= other.GetLastColumn()) && (this.GetLastColumn() >= other.GetFirstColumn());
		}
		return false;
	}

	public bool CoversColumns(RangeReference other)
	{
		if ((object)this.SheetPart == other.SheetPart)
		{
			// True when this range starts right of other's last column and their row intervals
			// meet: D2:E3 against A1:C5 is true.
			return (this.GetFirstColumn() > other.GetLastColumn()) && (this.GetFirstRow() <= other.GetLastRow()) && (this.GetLastRow() >= other.GetFirstRow());
		}
		return false;
	}

	public bool IsSameRange(RangeReference other)
	{
		// Compares the part by reference, the two whole flags and the four bounds; '$' flags and
		// stored names are not compared, so $A$1 equals A1.
		return ((object)this.SheetPart == other.SheetPart) && (this.IsWholeColumns == other.IsWholeColumns) && (this.IsWholeRows == other.IsWholeRows) && (this.GetFirstRow() == other.GetFirstRow()) && (this.GetLastRow() == other.GetLastRow()) && (this.GetFirstColumn() == other.GetFirstColumn()) && (this.GetLastColumn() == other.GetLastColumn());
	}

	/// <summary>
	/// When IsWholeRows is set, this returns the shared static table itself. Writing into
	/// the returned array changes it for every caller.
	/// </summary>
	public string[] GetColumnNames()
	{
		if (!this.IsWholeRows)
		{
			// For C:E the loop yields C, D and E in a new array on each call.
			string[] array = new string[this.ColumnSpan()];
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = RangeReference.ColumnNameAt(this.GetFirstColumn() + i);
			}
			return array;
		}
		return RangeReference.columnNames;
	}

	public static RangeReference.CellPosition ParseCell(string cell)
	{
		if (cell == StringTable.jbq(10294))
		{
			return RangeReference.Unbounded;
		}
		// The second character decides the layout: outside A–Z means one letter with digits from
		// index 1, so cell needs at least two characters. Example: AB12 has B second and 1 third,
		// giving column 26 + 1 = 27 with digits read from index 2.
		int second = cell[1];
		if (second < 65 || second > 90)
		{
			return new RangeReference.CellPosition(PackageHelper.ParseDigitsFrom(1, cell), cell[0] - 65);
		}
		if (cell.Length > 2)
		{
			int third = cell[2];
			if (third >= 65 && third <= 90)
			{
				// Three letters: AAA1 gives 676 + 26 + 0 = 702, the first three-letter entry in
				// the table.
				return new RangeReference.CellPosition(PackageHelper.ParseDigitsFrom(3, cell), (cell[0] - 64) * 26 * 26 + (second - 64) * 26 + (third - 65));
			}
		}
		return new RangeReference.CellPosition(PackageHelper.ParseDigitsFrom(2, cell), (cell[0] - 64) * 26 + (second - 65));
	}

	// Returns the (zero-based) index of the column in the specified cell reference.
	public static int Column(string cell)
	{
		// Only uppercase A–Z count as letters here; C5 gives 2 and AB12 gives 27.
		int second = cell[1];
		if (second < 65 || second > 90)
		{
			return cell[0] - 65;
		}
		if (cell.Length > 2)
		{
			int third = cell[2];
			if (third >= 65 && third <= 90)
			{
				return (cell[0] - 64) * 26 * 26 + (second - 64) * 26 + (third - 65);
			}
		}
		return (cell[0] - 64) * 26 + (second - 65);
	}

	// Extracts and returns the column and row of the specified cell.
	public static RangeReference.CellPosition? TryParseCell(string cell)
	{
		// Unlike ParseCell, accepts '$' markers and returns null for malformed text; a
		// letters-only or digits-only input is valid and yields Row or Column of -1.
		RangeReference.CellPart part = new RangeReference.CellPart(cell, 0, cell.Length, false);
		if (!part.IsValid)
		{
			return null;
		}
		return new RangeReference.CellPosition?(new RangeReference.CellPosition(part.Row, part.Column));
	}

	// <param name="name">A column name.</param>
	// <returns>The index of a worksheet column.</returns>
	public static int ColumnIndex(string name)
	{
		return RangeReference.ColumnIndexOf(name, name.Length);
	}

	// <param name="name">A column name.</param>
	// <param name="length">The number of letters in the column name.</param>
	// <returns>The index of a worksheet column.</returns>
	public static int ColumnIndexOf(string name, int length)
	{
		// Any length other than 2 or 3 reads one letter from name[0]: C gives 2, AB gives 27, and
		// ABC gives 676 + 52 + 2 = 730.
		if (length == 2)
		{
			return (name[0] - 64) * 26 + (name[1] - 65);
		}
		if (length != 3)
		{
			return name[0] - 65;
		}
		return (name[0] - 64) * 26 * 26 + (name[1] - 64) * 26 + (name[2] - 65);
	}

	// <param name="column">The index of a worksheet column.</param>
	// <returns>A column name.</returns>
	public static string ColumnNameAt(int column)
	{
		// Indexes past the table clamp to ZZZ, the last name; negative indexes are not checked and
		// throw IndexOutOfRangeException.
		if (column < RangeReference.columnNames.Length)
		{
			return RangeReference.columnNames[column];
		}
		return RangeReference.columnNames[RangeReference.columnNames.Length - 1];
	}

	private static bool NeedsQuoting(char value)
	{
		// Space separators, control characters and symbols such as '+' or '$' need quotes.
		if (char.IsSeparator(value) || char.IsControl(value) || char.IsSymbol(value))
		{
			return true;
		}
		// char.IsPunctuation counts '.' and '_' as punctuation, so this exception keeps them
		// unquoted while '-' or '(' still need quotes.
		if (value == '.' || value == '_')
		{
			return false;
		}
		return char.IsPunctuation(value);
	}

	/// <summary>
	/// Compared by reference in every same-sheet test in this class.
	/// </summary>
	public readonly PackagePart SheetPart;

	/// <summary>
	/// Set when the start cell has letters but no row; rows then span 0..1048576.
	/// </summary>
	public readonly bool IsWholeColumns;

	/// <summary>
	/// Set when the start cell has digits but no letters; columns then span 0..18277 and both cell
	/// names are empty.
	/// </summary>
	public readonly bool IsWholeRows;

	public readonly bool IsStartColumnAbsolute;

	public readonly bool IsStartRowAbsolute;

	public readonly bool IsEndColumnAbsolute;

	public readonly bool IsEndRowAbsolute;



	// Array of column names, in order.
	private readonly static string[] columnNames;

	// The number of columns in a worksheet.
	private readonly static int columnCount;

	/// <summary>
	/// Cache of QuoteSheetName results keyed by raw name; entries are added and never removed.
	/// </summary>
	private readonly static ConcurrentDictionary<string, string> quotedNames;

	/// <summary>
	/// Row and Column both -1; ParseCell returns it for one special input string.
	/// </summary>
	public readonly static RangeReference.CellPosition Unbounded;


	/// <summary>
	/// Holds only column letters such as AB, not a full reference; the row lives in firstRow.
	/// </summary>
	private string startCell;

	private int firstRow;

	private string endCell;

	private int lastRow;

	private int firstColumn;

	private int lastColumn;

	// Utility structure for parsing references.
	public struct CellPart
	{
		/// <summary>
		/// A leading '$' before letters marks IsColumnAbsolute, and a '$' after the letters marks
		/// IsRowAbsolute. Before digits alone, a leading '$' sets IsRowAbsolute. Uppercase
		/// letters are assumed by the arithmetic.
		/// </summary>
		public CellPart(string text, int start, int end, bool throwOnError)
		{
			// -1 marks a missing part: ColumnName, IsRowUnspecified and IsColumnUnspecified all
			// test for it.
			int column = -1;
			int row = -1;
			bool columnAbsolute = false;
			bool rowAbsolute = false;
			bool leadingDollar = end > start && text[start] == '$';
			int index = leadingDollar ? (start + 1) : start;
			int parsed;
			// Empty text, or a lone '$', is invalid.
			if (end <= index)
			{
				this.IsValid = false;
			}
			else if (!char.IsLetter(text[index]))
			{
				rowAbsolute = leadingDollar;
				// Digits with no letters give a row with Column left at -1, as in the 3 of 3:7.
				this.IsValid = PackageHelper.TryParseDigits(index, text, end, out row);
			}
			else
			{
				// Any '$' after the first letter marks an absolute row, and skip moves the digit
				// start past it. Example: $B$12 gives index 1, '$' at 2, skip 1; the one-letter
				// branch reads column 1 and digits from 3, row 12.
				int dollar = text.IndexOf('$', index + 1, end - index - 1);
				columnAbsolute = leadingDollar;
				rowAbsolute = dollar != -1;
				int skip = rowAbsolute ? 1 : 0;
				// The letter tests at index + 1 and index + 2 ignore skip, which works because '$'
				// is not a letter: AB$3 fails the three-letter test at '$' and takes the
				// two-letter branch.
				if (end > index + skip + 2 && char.IsLetter(text[index + 2]))
				{
					if (PackageHelper.TryParseDigits(skip + index + 3, text, end, out parsed))
					{
						row = parsed;
						column = (text[index] - 64) * 26 * 26 + (text[index + 1] - 64) * 26 + (text[index + 2] - 65);
						this.IsValid = true;
					}
					else
					{
						// Letters without digits are valid only when the text ends right after
						// them and no '$' followed, giving Row -1; ABC alone is valid, ABC$ is
						// not.
						this.IsValid = end == index + 3 && skip == 0;
					}
				}
				else if (end > index + skip + 1 && char.IsLetter(text[index + 1]))
				{
					column = (text[index] - 64) * 26 + (text[index + 1] - 65);
					if (PackageHelper.TryParseDigits(skip + index + 2, text, end, out parsed))
					{
						row = parsed;
						this.IsValid = true;
					}
					else
					{
						this.IsValid = end == index + 2 && skip == 0;
					}
				}
				else
				{
					column = text[index] - 65;
					if (PackageHelper.TryParseDigits(skip + index + 1, text, end, out parsed))
					{
						row = parsed;
						this.IsValid = true;
					}
					else
					{
						this.IsValid = end == index + 1 && skip == 0;
					}
				}
			}
			this.Row = row;
			this.Column = column;
			this.IsRowAbsolute = rowAbsolute;
			this.IsColumnAbsolute = columnAbsolute;
			// Row, Column and the flags are assigned before this throw, because a struct
			// constructor must set every field.
			if (throwOnError && !this.IsValid)
			{
				throw new ArgumentException(StringTable.jbq(38942) + text);
			}
		}

		// Returns the parsed column name, or an empty string when there is no column.
		public string ColumnName()
		{
			// Column is -1 for references made only of digits.
			if (this.Column == -1)
			{
				return string.Empty;
			}
			return RangeReference.ColumnNameAt(this.Column);
		}

		public bool IsRowUnspecified()
		{
			return this.Row == -1;
		}

		public bool IsColumnUnspecified()
		{
			return this.Column == -1;
		}

		// Creates a cell part from the specified reference string.
		public static RangeReference.CellPart Parse(string reference)
		{
			// Never throws; callers check IsValid.
			return new RangeReference.CellPart(reference, 0, reference.Length, false);
		}

		public readonly bool IsColumnAbsolute;

		public readonly bool IsRowAbsolute;

		public readonly int Column;

		public readonly int Row;

		// Returns true if the reference was parsed correctly.
		public readonly bool IsValid;
	}

	// Utility structure for row and column positions.
	public partial struct CellPosition
	{
		/// <summary>
		/// Arguments go row first, then column, as ParseCell and TryParseCell pass them.
		/// </summary>
		public CellPosition(int row, int column)
		{
			this.Row = row;
			this.Column = column;
		}

		public bool Intersects(RangeReference range)
		{
			// All four bounds are inclusive, the same test as RangeReference.ContainsPosition.
			if (this.Column < range.GetFirstColumn() || this.Column > range.GetLastColumn())
			{
				return false;
			}
			if (this.Row < range.GetFirstRow())
			{
				return false;
			}
			return this.Row <= range.GetLastRow();
		}

		public readonly int Column;

		public readonly int Row;
	}
}
}
