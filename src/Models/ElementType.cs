namespace DalnoNex.Rule.Models
{
    /// <summary>
    /// Kind of an element in the editor's list of rule elements.
    /// </summary>
    internal enum ElementType
    {
        Flow,
        Field,
        Function,
        Action,
        Operator,
        Value,
        Clause,
        LeftParenthesis,
        RightParenthesis,
        LeftBracket,
        RightBracket,
        Calculation,
        NewLine,
        Tab
    }
}
