namespace DalnoNex.Rule.Models
{
    /// <summary>
    /// Stored rule XML format.
    /// </summary>
    internal enum RuleFormatType
    {
        FormatVersion1,
        FormatVersion2
    }
}
