namespace ELVIVEX.Templater
{
    /// <summary>
    /// A tag and the index of one of its occurances.
    /// </summary>
    public struct TagPosition
    {
        /// <summary>
        /// Name of the tag
        /// </summary>
        public readonly string Tag;

        /// <summary>
        /// Index of the occurance
        /// </summary>
        public readonly int Position;

        /// <summary>
        /// Points at an occurance of a tag.
        /// </summary>
        /// <param name="tag">Name of the tag</param>
        /// <param name="position">Index of the occurance</param>
        public TagPosition(string tag, int position)
        {
            Tag = tag;
            Position = position;
        }
    }
}
