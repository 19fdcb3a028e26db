namespace Templating
{
    internal sealed class Pair<T1, T2>
    {
        internal readonly T1 part;
        internal readonly T2 cell;
        public Pair(T1 part, T2 cell) { this.part = part; this.cell = cell; }
    }

    internal sealed class IndexedRef<T1, T2>
    {
        internal readonly T1 e;
        internal readonly T2 p;
        public IndexedRef(T1 e, T2 p) { this.e = e; this.p = p; }
    }

    internal sealed class CellDependency<T1, T2>
    {
        internal readonly T1 f;
        internal readonly T2 r;
        public CellDependency(T1 f, T2 r) { this.f = f; this.r = r; }
    }

    internal sealed class RefElement<T1, T2>
    {
        internal readonly T1 i;
        internal readonly T2 s;
        public RefElement(T1 i, T2 s) { this.i = i; this.s = s; }
    }

    internal sealed class RefAttribute<T1, T2>
    {
        internal readonly T1 i;
        internal readonly T2 h;
        public RefAttribute(T1 i, T2 h) { this.i = i; this.h = h; }
    }
}
