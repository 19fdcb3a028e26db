using System.Xml.Linq;

namespace Templating
{
    /// <summary>
    /// Pairs an element with its text. As a struct, a default value holds a null element and a
    /// null text.
    /// </summary>
    internal struct ElementRef
    {
        public readonly XElement Element;
        public readonly string Text;

        public ElementRef(XElement element, string text)
        {
            Element = element;
            Text = text;
        }
    }
}
