using System.Collections.Generic;

namespace ELVIVEX.Templater
{
    /// <summary>
    /// Documentation for the template and interaction for updating it.
    /// </summary>
    public interface ITemplater
    {
        /// <summary>
        /// Current list of all tags in the document
        /// </summary>
        IEnumerable<string> Tags { get; }

        /// <summary>
        /// List of metadata attached to tags in the document
        /// </summary>
        /// <param name="tag">Name of the tag to query</param>
        /// <param name="all">
        /// <list type="bullet">
        ///  <item><term>true</term><term>Return metadata for all occurances</term></item>
        ///  <item><term>false</term><term>Return metadata only for first occurance</term></item>
        /// </list>
        /// </param>
        string[] GetMetadata(string tag, bool all);

        /// <summary>
        /// Gets metadata for a tag by its index of occurance.
        /// </summary>
        string[] GetMetadata(string tag, int index);

        /// <summary>
        /// Clears all tags of the specified name and inserts the value instead.
        /// </summary>
        /// <param name="tag">Name of the tag to replace</param>
        /// <param name="value">Value to be inserted in place of the tag.</param>
        bool Replace(string tag, object value);

        /// <summary>
        /// Replaces the occurance of a tag at the specified index.
        /// </summary>
        int Replace(string tag, int index, object value);

        /// <summary>
        /// Resize all given tags to the new number of wanted occurances
        /// </summary>
        /// <param name="tags">List of tags to resize</param>
        bool Resize(IEnumerable<string> tags, int count);

        /// <summary>
        /// Resize all given tags to the listed instance number of wanted occurances
        /// </summary>
        /// <param name="tags">List of tags to resize and instance whose text to use for resize</param>
        bool Resize(IEnumerable<TagPosition> tags, int count);

        /// <summary>
        /// Multiply the template content by a number of times.
        /// </summary>
        /// <param name="count">Number of times to multiply</param>
        IEnumerable<ITemplater> Clone(int count);
    }
}
