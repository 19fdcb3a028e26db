using System.Collections.Generic;
using ELVIVEX.Templater;

namespace Templating
{
    /// <summary>
    /// Called with the tags that no processor handled.
    /// </summary>
    internal interface UnprocessedHandler
    {
        void OnUnprocessed(string prefix, ITemplater templater, IEnumerable<string> tags, object data);
    }
}
