namespace DalnoNex.Rule.Models
{
    /// <summary>
    /// Whether a value or parameter is typed by the user or taken from a field.
    /// </summary>
    internal enum InputType
    {
        None,
        Field,
        Input
    }
}
