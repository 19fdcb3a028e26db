namespace Templating
{
    /// <summary>
    /// A processor of data; ComponentRegistry lists it for each IRenderRule&lt;T&gt; it implements.
    /// </summary>
    internal interface IRowFiller
    {
    }
}
