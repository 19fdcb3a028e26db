/*
 * Five immutable two-value holders, each a sealed generic class whose constructor stores both
 * arguments in internal readonly fields. Only the field names differ from one class to the next,
 * so code reads the values back by those names. None of them overrides equality, so two holders
 * with equal values still compare as distinct objects.
 */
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
        internal readonly T1 entry;
        internal readonly T2 document;
        public IndexedRef(T1 entry, T2 document) { this.entry = entry; this.document = document; }
    }

    internal sealed class CellDependency<T1, T2>
    {
        internal readonly T1 writer;
        internal readonly T2 paired;
        public CellDependency(T1 writer, T2 paired) { this.writer = writer; this.paired = paired; }
    }

    internal sealed class RefElement<T1, T2>
    {
        internal readonly T1 inner;
        internal readonly T2 element;
        public RefElement(T1 inner, T2 element) { this.inner = inner; this.element = element; }
    }

    internal sealed class RefAttribute<T1, T2>
    {
        internal readonly T1 inner;
        internal readonly T2 attribute;
        public RefAttribute(T1 inner, T2 attribute) { this.inner = inner; this.attribute = attribute; }
    }
}
