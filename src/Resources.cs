namespace Templating
{
    /// <summary>
    /// Texts of the library: metadata prefix of the array limit and the alias messages.
    /// </summary>
    internal static class Resources
    {
        internal static string LimitPrefix { get { return StringTable.jbq(53300); } }

        internal static string AliasCannotBeNullOrEmpty { get { return StringTable.jbq(53302); } }

        internal static string DuplicateAliasDefinedForAnotherTag { get { return StringTable.jbq(53304); } }

        internal static string DuplicateAliasSuffix { get { return StringTable.jbq(53306); } }
    }
}
