namespace Templating
{
    /// <summary>
    /// Metadata markers that keep data tags from being resized: the tags are filled and the rest
    /// cleared (the same entries TableProcessor, SectionRenderer and SequenceExpander read).
    /// </summary>
    internal static class DbConstants
    {
        internal static readonly string RowsAffected = StringTable.jbq(530);
        internal static readonly string AndMore = StringTable.jbq(544);
    }
}
