using System;

namespace Templating
{
    /// <summary>
    /// Дополняет текстовое представление значения до заданной ширины
    /// </summary>
    internal sealed class PaddingFormatter : IValueConverter
    {
        private static readonly char[] Separators = StringTable.jbq(21362).ToCharArray();

        public object ConvertValue(object value, string format)
        {
            if (value == null)
                return value;

            string prefix = StringTable.jbq(34780);
            if (!format.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || format.Length == prefix.Length)
                return value;

            // Cuts off the prefix and the last character of the format; a format that is only the
            // prefix is returned unchanged above.
            string args = format.Substring(prefix.Length, format.Length - prefix.Length - 1);
            string[] parts = args.Split(Separators);
            int width;
            // If the width does not parse, it stays 0 and the text is returned without padding.
            int.TryParse(parts[0], out width);

            // With no comma, a comma at position 0, or no fill character after the comma, the text
            // is padded with spaces.
            if (args.IndexOf(',') <= 0 || parts[1].Length == 0)
                return value.ToString().PadRight(width);
            return value.ToString().PadRight(width, parts[1][0]);
        }
    }
}
