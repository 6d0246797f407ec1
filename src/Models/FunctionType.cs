namespace DalnoNex.Rule.Models
{
    /// <summary>
    /// Part of a function or action that an element stands for; None for any other element.
    /// </summary>
    internal enum FunctionType
    {
        None,
        Name,
        Param,
        End,
        Comma
    }
}
