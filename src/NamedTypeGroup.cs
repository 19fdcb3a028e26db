namespace Templating
{
    internal sealed class NamedTypeGroup<T1, T2>
    {
        internal readonly T1 name;
        internal readonly T2 types;
        public NamedTypeGroup(T1 name, T2 types) { this.name = name; this.types = types; }
    }

    // Holders made by ReaderTemplateFiller.MatchTags: a schema row and its column name, that pair
    // and the prefixed name, and that with the prefixed name's length.
    internal sealed class RowKey<T1, T2>
    {
        internal readonly T1 row;
        internal readonly T2 cn;
        public RowKey(T1 row, T2 cn) { this.row = row; this.cn = cn; }
    }

    internal sealed class PrefixedEntry<T1, T2>
    {
        readonly T1 key;
        internal readonly T2 cnExact;
        public PrefixedEntry(T1 key, T2 cnExact) { this.key = key; this.cnExact = cnExact; }
        public T1 ivb() { return key; }
    }

    internal sealed class IndexedTag<T1, T2>
    {
        readonly T1 entry;
        internal readonly T2 cnl;
        public IndexedTag(T1 entry, T2 cnl) { this.entry = entry; this.cnl = cnl; }
        public T1 ixu() { return entry; }
    }
}
