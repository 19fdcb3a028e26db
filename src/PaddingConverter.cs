/*
 * Pads a value's text on the right for names like PADRIGHT(width[,char]); null values and other
 * names pass through unchanged.
 */
using System;

namespace Templating
{
	internal sealed class PaddingConverter : IValueConverter
	{
		static readonly char[] zSplitSeparators = "(),".ToCharArray();

		public object ConvertValue(object zValue, string name)
		{
			if ((zValue == null) || !name.StartsWith("PADRIGHT", StringComparison.OrdinalIgnoreCase) || name.Length == 8) return zValue;
			// Drops the eight-letter prefix, the last character of the name and the opening
			// parenthesis.
			string zArguments = name.Substring(8, name.Length - 8 - 1).TrimStart('(');
			string[] zParts = zArguments.Split(zSplitSeparators);
			int number;
			// An unparsable width stays 0, leaving the text unpadded; "PADRIGHT(10,*)" gives parts
			// "10" and "*", padding to ten with '*'.
			int.TryParse(zParts[0], out number);
			return (zArguments.IndexOf(',') > 0 && zParts[1].Length > 0) ? zValue.ToString().PadRight(number, zParts[1][0]) : zValue.ToString().PadRight(number);
		}
	}
}
