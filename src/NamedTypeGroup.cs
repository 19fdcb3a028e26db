namespace Templating
{
    internal sealed class NamedTypeGroup<T1, T2>
    {
    }
}
