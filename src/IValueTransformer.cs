
/*
 * Internal contract that yields a new object from a source, a value, a name and a format string.
 */
namespace Templating
{
    internal interface IValueTransformer
    {
        object Transform(object source, object value, string name, string format);
    }
}
