namespace ELVIVEX.Templater.Configuration
{
    internal static class FilesHelper
    {
    }
}
