/// <summary>
/// The kinds of value the debug log records; ChangeLog names it from the global namespace.
/// </summary>
internal static class DocumentSchema
{
    internal enum ValueKind
    {
        Nil,
        String,
        Number,
        Boolean,
        DateTime,
        XMLNode,
        Url,
        XMLDocument,
        Image
    }
}
