namespace ELVIVEX.Templater
{
    /// <summary>
    /// Helps the host program define the operation of the DNT on spreadsheets.
    /// </summary>
    /// <seealso cref="IDocumentFactoryBuilder"/>
    public interface ISpreadsheetConfigurationBuilder
    {
        /// <summary>
        /// Allow/Disallow warnings about formulas.
        /// </summary>
        /// <param name="enabled">true - warnings are reported. false - none</param>
        ISpreadsheetConfigurationBuilder FormulaWarnings(bool enabled);

        /// <summary>
        /// Limit of sheets that may be added.
        /// </summary>
        /// <param name="limit">-1 for no limit, else the number of sheets</param>
        ISpreadsheetConfigurationBuilder NewSheetsLimit(int limit);

        /// <summary>
        /// Ends configuration and returns to the IDocumentFactoryBuilder.
        /// </summary>
        IDocumentFactoryBuilder Configure();
    }
}
