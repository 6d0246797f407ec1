using System;

namespace DalnoNex.Rule.Models
{
    /// <summary>
    /// One element of the editor's list of rule elements: a flow keyword, field, function or
    /// action part, operator, value, clause, parenthesis, calculation part or format mark.
    /// </summary>
    internal class Element
    {
        public ElementType Type { get; set; }
        public FunctionType FuncType { get; set; }
        public ParameterType ParameterType { get; set; }
        public CalculationType CalType { get; set; }
        public InputType InpType { get; set; }
        public OperatorType Oper { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Identifies the function or action in the source document (its methodName).
        /// </summary>
        public string Token { get; set; }
        public string Class { get; set; }
        public string Assembly { get; set; }

        /// <summary>
        /// Enum class of an enum field or parameter.
        /// </summary>
        public string En { get; set; }
        public string Format { get; set; }
        public string ReturnEnumClass { get; set; }
        public string ReturnEnumAssembly { get; set; }

        public decimal? Min { get; set; }
        public decimal? Max { get; set; }

        /// <summary>
        /// Whether a numeric value may hold decimal digits.
        /// </summary>
        public bool Dec { get; set; }

        /// <summary>
        /// Whether a numeric field allows calculations.
        /// </summary>
        public bool Cal { get; set; }

        /// <summary>
        /// Set when the field or method is no longer in the source document.
        /// </summary>
        public bool NotFound { get; set; }
        public bool IsRule { get; set; }
        public bool IsInstance { get; set; }

        /// <summary>
        /// Whether the parenthesis was typed by the user; false only for those inserted to keep
        /// operator precedence.
        /// </summary>
        public bool IsOrganicParenthesis { get; set; }
        public StringComparison StringComparison { get; set; }

        public Element()
        {
            IsOrganicParenthesis = true;
            StringComparison = StringComparison.OrdinalIgnoreCase;
        }

        /// <summary>
        /// Returns a copy of this element.
        /// </summary>
        public Element Clone()
        {
            return (Element)MemberwiseClone();
        }
    }
}
