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
        internal readonly T2 columnName;
        public RowKey(T1 row, T2 columnName) { this.row = row; this.columnName = columnName; }
    }

    internal sealed class PrefixedEntry<T1, T2>
    {
        readonly T1 key;
        internal readonly T2 prefixedName;
        public PrefixedEntry(T1 key, T2 prefixedName) { this.key = key; this.prefixedName = prefixedName; }
        public T1 GetKey() { return key; }
    }

    internal sealed class IndexedTag<T1, T2>
    {
        readonly T1 entry;
        internal readonly T2 prefixedLength;
        public IndexedTag(T1 entry, T2 prefixedLength) { this.entry = entry; this.prefixedLength = prefixedLength; }
        public T1 GetEntry() { return entry; }
    }
}
