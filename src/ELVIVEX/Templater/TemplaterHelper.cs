using System;
using System.Collections.Generic;
using System.Linq;

namespace ELVIVEX.Templater
{
    /// <summary>
    /// Shortcuts over ITemplater that the data processors use.
    /// </summary>
    internal static class TemplaterHelper
    {
        /// <summary>
        /// True when some occurrence of one of the tags carries the metadata entry (case ignored).
        /// </summary>
        internal static bool HasMetadata(ITemplater templater, IEnumerable<string> tags, string metadata)
        {
            foreach (string tag in tags)
            {
                string[] entries = templater.GetMetadata(tag, true);
                if (entries != null && entries.Any(it => it.Equals(metadata, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces every occurrence of the tag, one by one, until none is left.
        /// </summary>
        internal static void ReplaceAll(ITemplater templater, string tag, object value)
        {
            while (templater.Replace(tag, value))
            {
            }
        }

        internal static bool Resize(ITemplater templater, string tag, int count)
        {
            return templater.Resize(new[] { tag }, count);
        }
    }
}
