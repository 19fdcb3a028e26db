using System.Collections.Generic;
using ELVIVEX.Templater;

namespace Templating
{
    /// <summary>
    /// A node of the debug log (ChangeLog): the processors report to it each change they
    /// make to the template.
    /// </summary>
    internal interface ITemplate
    {
        void Replace(string tag, object value);

        void Replace(string tag, int index, object value);

        void Resize(IEnumerable<string> tags, int count);

        void Resize(IEnumerable<TagPosition> positions, int count);

        IEnumerable<ITemplate> Clone(int count);
    }
}
