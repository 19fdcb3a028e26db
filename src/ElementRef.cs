using System.Xml.Linq;

namespace Templating
{
    /// <summary>
    /// Pairs an element with an identifier. As a struct, a default value holds a null element and a
    /// null id.
    /// </summary>
    internal struct ElementRef
    {
        public readonly XElement Element;
        public readonly string Id;

        public ElementRef(XElement element, string id)
        {
            Element = element;
            Id = id;
        }
    }
}
