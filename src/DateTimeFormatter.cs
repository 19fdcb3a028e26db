/*
 * Shifts a DateTime by a time span written in the format string after a fixed prefix taken from
 * StringTable. Any other value or format is passed back unchanged, as is a date whose span text
 * fails TimeSpan.TryParse.
 */
using System;
using ELVIVEX.Templater;
namespace Templating
{
    internal sealed class DateTimeFormatter : IValueConverter
    {
        public object ConvertValue(object value, string format)
        {
            if (!(value is DateTime))
            {
                return value;
            }
            if (format.StartsWith(StringTable.Get(16858), System.StringComparison.OrdinalIgnoreCase))
            {
                // Takes the text after the prefix and leaves out the format's last character: with
                // a 3-character prefix and a 12-character format, it reads 8 characters starting
                // at index 3.
                var offsetText = format.Substring(GetLength(StringTable.Get(16858)), GetLength(format) - GetLength(GetFormatKey(16858)) - 1);
                TimeSpan offset;
                if (System.TimeSpan.TryParse(offsetText, out offset))
                {
                    var date = (DateTime)value;
                    return date.Add(offset);
                }
            }
            return value;
        }
        public DateTimeFormatter()
        {
            StartupGuard.Prepare();
        }
        static DateTimeFormatter()
        {
            StringTable.Load();
            Bootstrap.Initialize();
        }
        internal static int GetLength(object text)
        {
            return ((string)text).Length;
        }
        internal static object GetFormatKey(int key)
        {
            return StringTable.Get(key);
        }
    }
}
