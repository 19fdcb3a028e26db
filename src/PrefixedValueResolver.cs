/*
 * Replaces a null, DBNull, empty string or empty collection with a default taken from the format
 * string, but only when the format starts with the one-character prefix.
 */
namespace Templating
{
    using System;
	using System.Collections;
	using System.Linq;
	
    sealed class PrefixedValueResolver : IValueConverter
    {
        public object ConvertValue(object value, string format)
        {
            var items = value as IEnumerable;
            // Strings are enumerable, so they continue past this check along with collections.
            if (value != null && items == null && value != DBNull.Value)
            {
                return value;
            }

            var prefix = "\u005E";
            // The format must be longer than the prefix: a format of length 5 yields 3 characters,
            // and length 2 yields an empty string.
            if (!format.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || format.Length == prefix.Length)
            {
                return value;
            }

            var text = value as string;
            if (value != null)
            {
                if (text != null)
                {
                    if (text.Length != 0)
                    {
                        return value;
                    }
                }
                else if (items != null && items.Cast<object>().Any())
                {
                    return value;
                }
            }

            // Drops the prefix and one trailing character; a format that is only the prefix was
            // returned unchanged above.
            return format.Substring(prefix.Length, format.Length - prefix.Length - 1);
        }
    }
}
