/*
 * Handles tags whose metadata equals a StringTable entry, ignoring case. It removes the tag's
 * section when the value is null, DBNull, an empty sequence or true. Removal resizes the tag to
 * zero copies and reports NestedTags when Resize succeeds; every other case returns Nothing.
 */
using System.Linq;
using ELVIVEX.Templater;
using System.Collections;
namespace Templating
{
    internal sealed class SectionTagHandler : HandlerContract
    {
        public Handled Handle(object value, string metadata, string tag, int position, ITemplater templater)
        {
            // metadata is cast to string and Equals is called on it, so null metadata throws
            // NullReferenceException.
            if (!EqualsOrdinal(metadata, GetSectionKey(16838), System.StringComparison.OrdinalIgnoreCase))
            {
                return Handled.Nothing;
            }
            // Strings are IEnumerable, so an empty string counts as an empty sequence and removes
            // the section.
            var sequence = value as IEnumerable;
            bool remove;
            if (value == null || value == System.DBNull.Value)
            {
                remove = true;
            }
            else if (sequence != null && !sequence.Cast<object>().Any())
            {
                remove = true;
            }
            else
            {
                // false, and any other non-empty value that is not a bool, keeps the section.
                remove = value is bool && (bool)value;
            }
            if (!remove)
            {
                return Handled.Nothing;
            }
            bool resized;
            // Position -1 resizes the tag by name; any other position resizes only that
            // occurrence.
            if (position == -1)
            {
                resized = TemplaterHelper.Resize(templater, tag, 0);
            }
            else
            {
                resized = templater.Resize(new[] { new TagPosition(tag, position) }, 0);
            }
            return resized ? Handled.NestedTags : Handled.Nothing;
        }
        public SectionTagHandler()
        {
            InitializeHandlerLibrary();
        }
        static SectionTagHandler()
        {
            StringTable.Load();
            Bootstrap.Initialize();
        }
        internal static object GetSectionKey(int key)
        {
            return StringTable.Get(key);
        }
        internal static bool EqualsOrdinal(object left, object right, System.StringComparison comparison)
        {
            return ((string)left).Equals((string)right, comparison);
        }
        internal static void InitializeHandlerLibrary()
        {
            StartupGuard.Prepare();
        }
    }
}
