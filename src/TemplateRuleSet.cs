namespace Templating
{
    /// <summary>
    /// The rules that process each type of data.
    /// </summary>
    internal interface TemplateRuleSet
    {
    }
}
