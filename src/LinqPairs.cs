namespace Templating
{
    internal sealed class Pair<T1, T2>
    {
    }

    internal sealed class IndexedRef<T1, T2>
    {
    }

    internal sealed class CellDependency<T1, T2>
    {
    }

    internal sealed class RefElement<T1, T2>
    {
    }

    internal sealed class RefAttribute<T1, T2>
    {
    }
}
