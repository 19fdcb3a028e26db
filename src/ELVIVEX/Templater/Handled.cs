namespace ELVIVEX.Templater
{
    /// <summary>
    /// Enumerates who, if anyone, shall handle a tag as it is processed by the Templater.
    /// </summary>
    public enum Handled
    {
        /// <summary>
        /// The tag is not handled.
        /// </summary>
        Nothing = 0,

        /// <summary>
        /// Further handlers down the line get their chance to handle the tag.
        /// </summary>
        OtherHandlers = 1,

        /// <summary>
        /// Only the tag itself is handled.
        /// </summary>
        ThisTag = 2,

        /// <summary>
        /// The tag and its nested tags are handled.
        /// </summary>
        NestedTags = 3,

        /// <summary>
        /// The object as a whole is handled.
        /// </summary>
        WholeObject = 4
    }
}
