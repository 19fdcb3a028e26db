/*
 * Converts a DateTime to text only when the format equals one fixed key, compared ignoring case.
 * Any other value or format is returned unchanged.
 */
using System;

namespace Templating
{
    /// <summary>
    /// Выводит дату без времени в кратком формате
    /// </summary>
    internal sealed class DateFormatter : IValueConverter
    {
        public object ConvertValue(object value, string format)
        {
            if (!(value is DateTime))
                return value;
            if (!format.Equals(StringTable.jbq(34802), StringComparison.OrdinalIgnoreCase))
                return value;

            DateTime date = (DateTime)value;
            // A time of exactly midnight gives the short date alone. For example, 5 March at
            // 00:00:00 prints only the date, while 00:00:01 prints the full date and time.
            if (date.Date == date)
                return date.ToShortDateString();
            return date.ToString();
        }
    }
}
