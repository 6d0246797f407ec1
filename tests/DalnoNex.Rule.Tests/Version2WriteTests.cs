/*
 * Tests the format-2 XML written by Version2.GetXml, probing it with XPath through At. It checks
 * the eval and type attributes, condition structure with string comparison, null checks written as
 * conditions, user blocks and calculation nesting. It also covers enum values typed by a
 * function's return type, if/then/else nesting for actions, conditions-only output for an eval
 * request, and leaving out the type when the source is not persisted.
 */
using System.Collections.Generic;
using System.Xml;
using DalnoNex.Rule.Formats;
using DalnoNex.Rule.Models;
using Xunit;
using static DalnoNex.Rule.Tests.TestData;

namespace DalnoNex.Rule.Tests
{
    public class Version2WriteTests
    {
        [Fact]
        public void WritesRuleWithoutActions()
        {
            XmlDocument doc = Doc(Version2.GetXml(EvaluationRule(), Source(), "r1", "Rule", null, false));
            string and = "/x:dalnonex/x:rule/x:definition/x:and/";

            // The evaluation rule has no actions, so eval is true.
            Assert.Equal("true", At(doc, "/x:dalnonex/x:rule/@eval"));
            Assert.Equal("Shop.Order, Shop", At(doc, "/x:dalnonex/x:rule/@type"));
            Assert.Equal("Name", At(doc, and + "x:condition[1][@type='equal' and @stringComparison='Ordinal']/x:property/@name"));
            Assert.Equal("Tom & \"J\" <L>", At(doc, and + "x:condition[1]/x:value"));
            // The user's parentheses are the only block; the null check is an empty equal value.
            Assert.Single(doc.SelectNodes("//@y:block", Ns(doc)));
            // isNull is written as an equal condition with an empty value, typed from the source's
            // class for Total, which is System.Decimal.
            Assert.Equal("", At(doc, and + "x:or[@y:block='true']/x:condition[x:property/@name='Total'][@type='equal']/x:value[@type='System.Decimal']"));
            Assert.Equal("true", At(doc, and + "x:or/x:condition[x:property/@name='Paid']/x:value[@type='System.Boolean']"));
            // Shipping + 2 * 3: the product is an operand of the sum.
            string expression = and + "x:condition[2][@type='greater']/x:expression/";
            Assert.Equal("Shipping", At(doc, expression + "x:add/x:property/@name"));
            // InnerText of multiply joins its two number operands "2" and "3", giving "23".
            Assert.Equal("23", At(doc, expression + "x:add/x:multiply"));
            // The NewLine is element 13 of EvaluationRule, counting the if as 0, and the single
            // Tab after it gives tabs 1.
            Assert.Equal("1", At(doc, "/x:dalnonex/x:rule/x:format/x:lines/x:line[@index='13']/@tabs"));
        }

        [Fact]
        public void WritesEnumValueOfFunctionWithItsReturnType()
        {
            Element state = Method(ElementType.Function, FunctionType.Name, "State", OperatorType.Enum);
            state.Class = state.En = "Shop.Rules";
            state.Assembly = state.ReturnEnumAssembly = "Shop";
            state.ReturnEnumClass = "Shop.Status";
            List<Element> items = new List<Element>
            {
                E(ElementType.Flow, "if"), state, Method(ElementType.Function, FunctionType.End, "State", OperatorType.Enum),
                E(ElementType.Operator, "equal", OperatorType.Enum), E(ElementType.Value, "1", OperatorType.Enum)
            };

            XmlDocument doc = Doc(Version2.GetXml(items, Source(), "r5", null, null, false));

            // The value's type joins ReturnEnumClass and ReturnEnumAssembly as "Shop.Status,
            // Shop", not the function's own class.
            Assert.Equal("1", At(doc, "//x:condition[x:method/@name='State']/x:value[@type='Shop.Status, Shop']"));
        }

        [Fact]
        public void WritesRuleWithActions()
        {
            XmlDocument doc = Doc(Version2.GetXml(ExecutionRule(), Source(), "r2", null, null, false));
            string rootIf = "/x:dalnonex/x:rule/x:definition/x:if/";

            Assert.Equal("false", At(doc, "/x:dalnonex/x:rule/@eval"));
            Assert.Equal("Total", At(doc, rootIf + "x:clause/x:condition[@type='greater']/x:property/@name"));
            Assert.Equal("Big", At(doc, rootIf + "x:then/x:method[@name='Notify']/x:value"));
            // The elseIf becomes an if inside the outer else, and its single condition is still
            // wrapped in and.
            Assert.Equal("Paid", At(doc, rootIf + "x:else/x:if/x:clause/x:and/x:condition/x:property/@name"));
            Assert.Equal("3", At(doc, rootIf + "x:else/x:if/x:then/x:method[@name='SetPriority']/x:value[@type='System.Int32']"));
            Assert.Equal("Small", At(doc, rootIf + "x:else/x:if/x:else/x:method[@name='Notify']/x:value"));
        }

        [Fact]
        public void EvalRequestWritesConditionsOnly()
        {
            // With the last argument true, eval is true and no method elements are written, even
            // though the rule has actions.
            XmlDocument doc = Doc(Version2.GetXml(ExecutionRule(), Source(), "r3", null, null, true));

            Assert.Equal("true", At(doc, "/x:dalnonex/x:rule/@eval"));
            Assert.Null(At(doc, "//x:method"));
        }

        [Fact]
        public void UnpersistedSourceLeavesOutType()
        {
            // FirstChild of the root is the source element, and marking it persisted='false'
            // removes the type attribute from the written rule.
            XmlDocument source = Source();
            ((XmlElement)source.DocumentElement.FirstChild).SetAttribute("persisted", "false");

            XmlDocument doc = Doc(Version2.GetXml(EvaluationRule(), source, "r4", null, null, false));

            Assert.Null(At(doc, "/x:dalnonex/x:rule/@type"));
        }
    }
}
