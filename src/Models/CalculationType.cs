namespace DalnoNex.Rule.Models
{
    /// <summary>
    /// Part of a calculation that an element stands for; None for any element that is not of a calculation.
    /// </summary>
    internal enum CalculationType
    {
        None,
        LeftParenthesis,
        RightParenthesis,
        Addition,
        Subtraction,
        Multiplication,
        Division,
        Number,
        Field
    }
}
