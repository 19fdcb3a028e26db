namespace Templating
{
    /// <summary>
    /// One occurrence of a tag in a template, as SlidingBuffer and TagHelper keep it: each
    /// processor's item stands for its tag and is sealed once it has been rendered.
    /// </summary>
    internal interface IPathItem
    {
        TemplateTag Declaration();

        bool IsSealed();
    }
}
