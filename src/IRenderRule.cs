namespace Templating
{
    /// <summary>
    /// A rule that processes data of type T.
    /// </summary>
    internal interface IRenderRule<T>
    {
    }
}
