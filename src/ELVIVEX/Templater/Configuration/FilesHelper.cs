using Templating;

namespace ELVIVEX.Templater.Configuration
{
    internal static class FilesHelper
    {
        // Same relationship type that ImagePackageWriter reads as StringTable entry 20668.
        internal static readonly string ImageRelationshipType = StringTable.Get(20668);
    }
}
