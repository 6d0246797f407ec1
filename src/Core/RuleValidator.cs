using System.Collections.Generic;
using DalnoNex.Rule.Models;

namespace DalnoNex.Rule.Core
{
    /// <summary>
    /// Rules about operator values (the lower camel case names of IncludedOperator's members) and
    /// element lists.
    /// </summary>
    internal static class RuleValidator
    {
        internal static bool IsNullableOperator(string oper)
        {
            return oper == "isNull" || oper == "isNotNull";
        }

        internal static bool IsNegativeNullableOperator(string oper)
        {
            return oper == "isNotNull";
        }

        /// <summary>
        /// True for notEqual, isNotNull and the doesNot... operators.
        /// </summary>
        internal static bool IsNegativeOperator(string oper)
        {
            switch (oper)
            {
                case "notEqual":
                case "isNotNull":
                case "doesNotContain":
                case "doesNotStartWith":
                case "doesNotEndWith":
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns isNull, or isNotNull when negative.
        /// </summary>
        internal static string GetNullableOperatorByOperType(OperatorType type, bool negative)
        {
            return negative ? "isNotNull" : "isNull";
        }

        /// <summary>
        /// Returns equal, or notEqual when negative.
        /// </summary>
        internal static string GetEquationOperatorByOperType(OperatorType type, bool negative)
        {
            return negative ? "notEqual" : "equal";
        }

        /// <summary>
        /// True when the list holds an action element from index start on; a null start means the
        /// whole list.
        /// </summary>
        internal static bool HasActions(List<Element> items, int? start)
        {
            for (int i = start ?? 0; i < items.Count; i++)
            {
                if (items[i].Type == ElementType.Action) { return true; }
            }

            return false;
        }
    }
}
