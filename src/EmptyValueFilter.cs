/*
 * Turns any value into null when its metadata equals StringTable.jbq(28956), ignoring case; other
 * values pass unchanged.
 */
#region Using directives

using System;

#endregion

namespace Templating
{
    sealed class EmptyValueFilter : IValueConverter
    {
        public object ConvertValue(object value, string metadata)
        {
            if (metadata.Equals(StringTable.jbq(28956), StringComparison.OrdinalIgnoreCase))
                return null;

            return value;
        }
    }
}
