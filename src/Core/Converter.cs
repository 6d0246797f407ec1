using DalnoNex.Rule.Models;

namespace DalnoNex.Rule.Core
{
    /// <summary>
    /// Maps the model's enums to the words that the rule formats and the source document use.
    /// </summary>
    internal static class Converter
    {
        /// <summary>
        /// Returns the lower-case word of an operator type, such as "numeric".
        /// </summary>
        internal static string ClientTypeToClientString(OperatorType type)
        {
            return type.ToString().ToLowerInvariant();
        }

        internal static OperatorType ClientStringToClientType(string type)
        {
            switch (type)
            {
                case "string": return OperatorType.String;
                case "numeric": return OperatorType.Numeric;
                case "date": return OperatorType.Date;
                case "time": return OperatorType.Time;
                case "bool": return OperatorType.Bool;
                case "enum": return OperatorType.Enum;
                case "rule": return OperatorType.Rule;
            }

            throw new MalformedXmlException("m104", new string[] { type });
        }

        /// <summary>
        /// Returns "field" or "input".
        /// </summary>
        internal static string InputTypeToString(InputType type)
        {
            return type.ToString().ToLowerInvariant();
        }

        internal static InputType StringToInputType(string type)
        {
            switch (type)
            {
                case "field": return InputType.Field;
                case "input": return InputType.Input;
            }

            throw new MalformedXmlException("m104", new string[] { type });
        }

        /// <summary>
        /// Maps a calculation node name ("add", "subtract", "multiply", "divide") to its operator.
        /// </summary>
        internal static CalculationType StringToCalculationType(string name)
        {
            switch (name)
            {
                case "add": return CalculationType.Addition;
                case "subtract": return CalculationType.Subtraction;
                case "multiply": return CalculationType.Multiplication;
                case "divide": return CalculationType.Division;
            }

            throw new MalformedXmlException("m104", new string[] { name });
        }
    }
}
