namespace ELVIVEX.Templater
{
    /// <summary>
    /// Documentation of a tag, supplied by the host program at processing time.
    /// </summary>
    public class TagMetadata
    {
    }
}
