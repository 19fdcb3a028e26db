namespace ELVIVEX.Templater
{
    /// <summary>
    /// Enumerates the statues optionally applicable to a tag.
    /// </summary>
    public enum TagStatus
    {
        /// <summary>
        /// Tag is in active use
        /// </summary>
        Active = 1,

        /// <summary>
        /// Tag is currently not in use
        /// </summary>
        Inactive = 2,

        /// <summary>
        /// Tag is no longer used
        /// </summary>
        Deprecated = 3
    }
}
