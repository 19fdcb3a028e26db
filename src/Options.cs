namespace Templating
{
    /// <summary>
    /// Параметры с пределом листов и признаком предупреждений о формулах.
    /// </summary>
    internal class Options
    {
        public readonly int SheetsLimit;
        public readonly bool FormulaWarnings;

        /// <summary>
        /// Параметры по умолчанию.
        /// </summary>
        public static readonly Options Default = new Options(-1, false);

        public Options(int sheetsLimit, bool formulaWarnings)
        {
            SheetsLimit = sheetsLimit;
            FormulaWarnings = formulaWarnings;
        }
    }
}
