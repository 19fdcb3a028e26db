namespace Templating
{
    /// <summary>
    /// Параметры с рангом и признаком включения.
    /// </summary>
    internal class Options
    {
        public readonly int Rank;
        public readonly bool IsEnabled;

        /// <summary>
        /// Параметры по умолчанию.
        /// </summary>
        public static readonly Options Default = new Options(-1, false);

        public Options(int rank, bool isEnabled)
        {
            Rank = rank;
            IsEnabled = isEnabled;
        }
    }
}
