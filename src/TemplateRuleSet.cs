using System.Collections.Generic;

namespace Templating
{
    /// <summary>
    /// The rules that process each type of data.
    /// </summary>
    internal interface TemplateRuleSet
    {
        IEnumerable<IRenderRule<T>> GetComponents<T>();
    }
}
