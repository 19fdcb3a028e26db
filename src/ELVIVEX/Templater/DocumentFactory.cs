namespace ELVIVEX.Templater
{
    /// <summary>
    /// The public start of the DNT: setup begins here and ends with Build on the returned builder.
    /// </summary>
    public static class DocumentFactory
    {
        /// <summary>
        /// Starts the setup of a new document factory.
        /// </summary>
        public static IDocumentFactoryBuilder Builder()
        {
            return new Templating.DocumentFactoryBuilder();
        }
    }
}
