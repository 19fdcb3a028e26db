namespace Templating
{
    /// <summary>
    /// A rule that processes data of type T; contravariant, so a rule for a base type or an
    /// interface also serves the types derived from it (ComponentRegistry lists it for them).
    /// </summary>
    internal interface IRenderRule<in T>
    {
        /// <summary>
        /// Fills the tags under prefix from value; true when the value was handled.
        /// </summary>
        bool Bind(string prefix, ExpansionRunner runner, T value, bool? replaceAll);
    }
}
