using ELVIVEX.Templater;

namespace Templating
{
    /// <summary>
    /// A tag handler: says who, if anyone, handles a tag with the value bound to it.
    /// </summary>
    internal interface HandlerContract
    {
        Handled Handle(object value, string metadata, string tag, int position, ITemplater templater);
    }
}
