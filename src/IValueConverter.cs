
/*
 * Internal contract that turns a value into another object, guided by a format string.
 */
namespace Templating
{
    internal interface IValueConverter
    {
        object ConvertValue(object value, string format);
    }
}
