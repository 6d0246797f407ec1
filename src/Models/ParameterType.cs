namespace DalnoNex.Rule.Models
{
    /// <summary>
    /// Kind of a function or action parameter: typed by the user, or hidden (a constant, or the source object itself).
    /// </summary>
    internal enum ParameterType
    {
        None,
        Input,
        Constant,
        Source
    }
}
