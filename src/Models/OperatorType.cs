namespace DalnoNex.Rule.Models
{
    /// <summary>
    /// Data type of a field, value or operator, which decides the operators that apply to it.
    /// </summary>
    internal enum OperatorType
    {
        None,
        String,
        Numeric,
        Date,
        Time,
        Bool,
        Enum,
        Rule
    }
}
