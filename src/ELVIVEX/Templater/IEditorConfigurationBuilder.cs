using System;
using System.Collections.Generic;

namespace ELVIVEX.Templater
{
    /// <summary>
    /// Helps the host program define the operation by the DNT.
    /// </summary>
    /// <seealso cref="IDocumentFactoryBuilder"/>
    public interface IEditorConfigurationBuilder
    {
        /// <summary>
        /// Allow/Disallow mode in which the object gives to tags the stage via metadata.
        /// </summary>
        /// <param name="allow">true -> DNT will keept track of tag stages. false -> the DNT will ignore the stages (if any)</param>
        IEditorConfigurationBuilder TagManagement(bool allow);

        /// <summary>
        /// Allow/Disallow mode in which the object will output a representation of the template, for debugging.
        /// </summary>
        /// <param name="show">True - Tags list. False - none</param>
        IEditorConfigurationBuilder TagListing(bool show);

        /// <summary>
        /// Allow/Disallow mode in which the object will try to detect missing or removed tags
        /// </summary>
        /// <param name="enabled">True - enabled. False - disabled</param>
        IEditorConfigurationBuilder TagDetection(bool enabled);

        /// <summary>
        /// Allow/Disallow mode in which the object will list issues that could not be automatically solved
        /// </summary>
        /// <param name="show">true - Show issues. false - hide issues</param>
        IEditorConfigurationBuilder IssuesListing(bool show);

        /// <summary>
        /// Adds an alias for a specific source application desginator.
        /// </summary>
        /// <param name="prefix">Identifier supplied in metadata</param>
        /// <param name="alias">Alias to use in place of identifier supplied in metadata</param>
        IEditorConfigurationBuilder AddAlias(string prefix, string alias);

        /// <summary>
        /// Allows custom metadata definition for supplying tag documentation at processing time.
        /// </summary>
        IEditorConfigurationBuilder MetadataResolver(Func<object, IDictionary<string, TagMetadata>> customResolver);
        /// <summary>
        /// Each option method returns the builder, so calls can be chained before Configure is
        /// called to end the chain. When capture is true, a debug log is kept while processing.
        /// </summary>
        IEditorConfigurationBuilder DebugLog(bool capture);

        /// <summary>
        /// Ends configuration and returns an IDocumentFactoryBuilder, the only step in this
        /// interface that leaves the editor builder. The embedSchema flag is passed on with the
        /// options set above.
        /// </summary>
        IDocumentFactoryBuilder Configure(bool embedSchema);
    }
}
