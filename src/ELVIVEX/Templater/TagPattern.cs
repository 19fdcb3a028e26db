namespace ELVIVEX.Templater
{
    /// <summary>
    /// Tag patterns that the DNT supports.
    /// </summary>
    public enum TagPattern
    {
        /// <summary>
        /// Tag pattern defined by [[]]
        /// </summary>
        BRACKETS,
        /// <summary>
        /// Tag pattern defined by {{}}
        /// </summary>
        BRACES,
        /// <summary>
        /// Tag pattern defined by <![CDATA[«»]]> using double chevrons.
        /// </summary>
        CHEVRONS
    }
}
