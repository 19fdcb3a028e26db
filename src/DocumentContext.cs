namespace Templating
{
    internal class DocumentContext
    {
    }
}
