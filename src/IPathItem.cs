namespace Templating
{
    /// <summary>
    /// One occurrence of a tag in a template, as SlidingBuffer and TagHelper keep it: each
    /// processor's item stands for its tag, is sealed once it has been rendered, and counts its copies.
    /// </summary>
    internal interface IPathItem
    {
        TemplateTag Declaration();

        bool IsSealed();

        /// <summary>Counts the resizes that copy the item; TagHelper.CheckPositions holds it to the resize limit.</summary>
        int NextIndex();
    }
}
