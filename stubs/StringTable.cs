// Stand-in for the protector's string table: the build that hid this library's strings kept
// their text in encrypted data that is not part of the source. This stand-in never holds that
// text; each entry answers a placeholder made from its number alone ("s_" and the number), which
// is valid as an XML name, a regular expression and a format string (composite, numeric or date).
using System.Globalization;

namespace Templating
{
    internal static class StringTable
    {
        public static string Get(int index)
        {
            return "s_" + index.ToString(CultureInfo.InvariantCulture);
        }

        public static string jbq(int index)
        {
            return Get(index);
        }

        public static string GetString(int index)
        {
            return Get(index);
        }

        /// <summary>The hidden table needs no loading here.</summary>
        public static void Load()
        {
        }
    }
}
