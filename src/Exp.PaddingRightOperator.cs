using System;

namespace Templating
{
	internal sealed class FormatProvider : IValueConverter
	{
		static readonly char[] zSplitSeparators = "(),".ToCharArray();

		public object ConvertValue(object zValue, string name)
		{
			if ((zValue == null) || !name.StartsWith("PADRIGHT", StringComparison.OrdinalIgnoreCase)) return zValue;
			// Drops the eight-letter prefix and the last character of the name.
			string zArguments = name.Substring(8, name.Length - 8 - 1);
			string[] zParts = zArguments.Split(zSplitSeparators);
			int number;
			// When the width doesn't parse, number stays 0.
			int.TryParse(zParts[0], out number);
			return (zArguments.IndexOf(',') > 0) ? zValue.ToString().PadLeft(number, zParts[1][0]) : zValue.ToString().PadLeft(number);
		}
	}
}
