/*
 * Shared fixtures for the rule format tests. It holds one source document describing a shop
 * order's fields, functions and actions, and two element lists in editor order. It also has
 * builders for Element instances, Describe to turn element lists into comparable text, and At with
 * Ns to query written XML by XPath. A typical test builds a rule with EvaluationRule or
 * ExecutionRule, writes it with a format class against Source(), then reads it back or probes it
 * with At.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using DalnoNex.Rule.Core;
using DalnoNex.Rule.Models;

namespace DalnoNex.Rule.Tests
{
    /// <summary>
    /// The tests' source document, element builders and XPath helpers.
    /// </summary>
    internal static class TestData
    {
        /// <summary>
        /// The source declares the fields Name, Total, Shipping, Placed and Paid, and the function
        /// Discount with source, input and constant parameters. It also declares State, which
        /// returns an enum, and Broken, which has no returns element. The actions are Notify and
        /// SetPriority with one input each, and Remind with a string and a numeric input. Broken
        /// exists for the source error test, and Remind for the comma round trip.
        /// </summary>
        internal const string SourceXml =
            "<dalnonex xmlns='urn:test:shop'><source type='Shop.Order, Shop'>" +
            "<string propertyName='Name' class='System.String' maxLength='50' />" +
            "<numeric propertyName='Total' class='System.Decimal' min='0' max='10000' allowDecimal='true' allowCalculation='true' />" +
            "<numeric propertyName='Shipping' class='System.Decimal' min='0' max='500' allowDecimal='true' allowCalculation='true' />" +
            "<date propertyName='Placed' class='System.DateTime' format='yyyy-MM-dd' />" +
            "<bool propertyName='Paid' class='System.Boolean' />" +
            "<function methodName='Discount' class='Shop.Rules' assembly='Shop'><parameters><source />" +
            "<input type='numeric' class='System.Int32' min='0' max='100' allowDecimal='false' />" +
            "<constant type='string' class='System.String' value='x' /></parameters>" +
            "<returns type='numeric' class='System.Decimal' min='0' max='100' allowDecimal='true' allowCalculation='false' /></function>" +
            "<function methodName='State' class='Shop.Rules' assembly='Shop'><parameters />" +
            "<returns type='enum' class='Shop.Status' assembly='Shop' /></function>" +
            "<function methodName='Broken'><parameters /></function>" +
            "<action methodName='Notify' class='Shop.Mail' assembly='Shop'><parameters>" +
            "<input type='string' class='System.String' maxLength='100' /></parameters></action>" +
            "<action methodName='SetPriority' class='Shop.Mail' assembly='Shop'><parameters>" +
            "<input type='numeric' class='System.Int32' min='1' max='5' allowDecimal='false' /></parameters></action>" +
            "<action methodName='Remind' class='Shop.Mail' assembly='Shop'><parameters><input type='string' class='System.String' maxLength='100' />" +
            "<input type='numeric' class='System.Int32' min='1' max='5' allowDecimal='false' /></parameters></action>" +
            "</source></dalnonex>";

        /// <summary>
        /// A new document is parsed on every call, so a test can change its copy, as
        /// UnpersistedSourceLeavesOutType does, without touching other tests.
        /// </summary>
        internal static XmlDocument Source()
        {
            return Doc(SourceXml);
        }

        internal static XmlDocument Doc(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>
        /// A rule without actions: a string condition, a user's group with a null check, a new
        /// line with a tab, and a calculation that needs operator precedence.
        /// </summary>
        internal static List<Element> EvaluationRule()
        {
            // With Ordinal set, the written condition carries stringComparison='Ordinal', which
            // WritesRuleWithoutActions checks.
            Element name = E(ElementType.Field, "Name", OperatorType.String);
            name.StringComparison = StringComparison.Ordinal;
            return new List<Element>
            {
                E(ElementType.Flow, "if"),
                name, E(ElementType.Operator, "equal", OperatorType.String),
                E(ElementType.Value, "Tom \\u0026 \\\"J\\\" \\u003cL\\u003e", OperatorType.String),
                E(ElementType.Clause, "and"),
                E(ElementType.LeftParenthesis),
                E(ElementType.Field, "Total", OperatorType.Numeric), E(ElementType.Operator, "isNull", OperatorType.Numeric),
                E(ElementType.Clause, "or"),
                E(ElementType.Field, "Paid", OperatorType.Bool), E(ElementType.Operator, "equal", OperatorType.Bool),
                E(ElementType.Value, "true", OperatorType.Bool),
                E(ElementType.RightParenthesis),
                E(ElementType.NewLine), E(ElementType.Tab),
                E(ElementType.Clause, "and"),
                E(ElementType.Field, "Total", OperatorType.Numeric), E(ElementType.Operator, "greater", OperatorType.Numeric),
                E(ElementType.LeftBracket),
                Calc(CalculationType.Field, "Shipping"), Calc(CalculationType.Addition), Calc(CalculationType.Number, "2"),
                Calc(CalculationType.Multiplication), Calc(CalculationType.Number, "3"),
                E(ElementType.RightBracket)
            };
        }

        /// <summary>
        /// A rule with actions: if / then / elseIf / then / else.
        /// </summary>
        internal static List<Element> ExecutionRule()
        {
            // Each action is a Name element, its input and an End element with the same name. In
            // format 2 the elseIf is written as an if nested inside the outer else.
            return new List<Element>
            {
                E(ElementType.Flow, "if"),
                E(ElementType.Field, "Total", OperatorType.Numeric), E(ElementType.Operator, "greater", OperatorType.Numeric),
                E(ElementType.Value, "100", OperatorType.Numeric),
                E(ElementType.Clause, "then"),
                Method(ElementType.Action, FunctionType.Name, "Notify"), Input(ElementType.Action, "Big", OperatorType.String),
                Method(ElementType.Action, FunctionType.End, "Notify"),
                E(ElementType.Flow, "elseIf"),
                E(ElementType.Field, "Paid", OperatorType.Bool), E(ElementType.Operator, "equal", OperatorType.Bool),
                E(ElementType.Value, "true", OperatorType.Bool),
                E(ElementType.Clause, "then"),
                Method(ElementType.Action, FunctionType.Name, "SetPriority"), Input(ElementType.Action, "3", OperatorType.Numeric),
                Method(ElementType.Action, FunctionType.End, "SetPriority"),
                E(ElementType.Flow, "else"),
                Method(ElementType.Action, FunctionType.Name, "Notify"), Input(ElementType.Action, "Small", OperatorType.String),
                Method(ElementType.Action, FunctionType.End, "Notify")
            };
        }

        /// <summary>
        /// Structural elements such as parentheses, NewLine and Tab leave value null and Oper at
        /// None.
        /// </summary>
        internal static Element E(ElementType type, string value = null, OperatorType oper = OperatorType.None)
        {
            return new Element { Type = type, Value = value, Oper = oper };
        }

        internal static Element Calc(CalculationType type, string value = null)
        {
            return new Element { Type = ElementType.Calculation, CalType = type, Value = value };
        }

        /// <summary>
        /// The name or end of a function or action, whose token is its name.
        /// </summary>
        internal static Element Method(ElementType type, FunctionType part, string name, OperatorType oper = OperatorType.None)
        {
            // Token and Value both carry the method name, so Describe shows the name on both the
            // Name and the End element.
            return new Element { Type = type, FuncType = part, Token = name, Value = name, Oper = oper };
        }

        /// <summary>
        /// A parameter typed by the user.
        /// </summary>
        internal static Element Input(ElementType type, string value, OperatorType oper)
        {
            // The input is marked as a Param of kind Input, and its typed text goes in Value.
            return new Element { Type = type, FuncType = FunctionType.Param, ParameterType = ParameterType.Input, InpType = InputType.Input, Value = value, Oper = oper };
        }

        /// <summary>
        /// Type, part and value of each element, one per line, to compare element lists.
        /// </summary>
        internal static string Describe(IEnumerable<Element> items)
        {
            StringBuilder s = new StringBuilder();
            foreach (Element el in items)
            {
                // Enum parts print by name and a null Value appends nothing, so a left parenthesis
                // gives "LeftParenthesis/None/None/None/". Oper, limits and formats are not
                // compared; only NotFound adds a suffix.
                s.Append(el.Type).Append('/').Append(el.FuncType).Append('/').Append(el.ParameterType).Append('/')
                    .Append(el.CalType).Append('/').Append(el.Value).Append(el.NotFound ? "/NotFound" : "").Append('\n');
            }
            return s.ToString();
        }

        /// <summary>
        /// Text of the node at the path of a format-2.0 rule, or null when there is none.
        /// </summary>
        internal static string At(XmlDocument doc, string xpath)
        {
            // For a path ending in an attribute, InnerText is the attribute's value, and for an
            // element it joins all descendant text.
            XmlNode node = doc.SelectSingleNode(xpath, Ns(doc));
            return node == null ? null : node.InnerText;
        }

        /// <summary>
        /// Namespace manager with x bound to the rule namespace and y to its ui namespace.
        /// </summary>
        internal static XmlNamespaceManager Ns(XmlDocument doc)
        {
            // XPath matches by namespace URI, so the x and y prefixes work even though the written
            // document may use other prefixes or a default namespace.
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("x", Xml.RuleNamespace);
            ns.AddNamespace("y", Xml.UiNamespace);
            return ns;
        }
    }
}
