/*
 * Tests reading format-2 rule XML with Version2.LoadXml. It round-trips the shared evaluation and
 * execution rules, and an action list with a comma and a new line. It reads layout from
 * format/lines and keeps items the source lacks, marked NotFound. It also checks the exception
 * codes for an unknown namespace, an action called with the wrong parameter count, and a source
 * function without a return type.
 */
using System.Collections.Generic;
using System.Xml;
using DalnoNex.Rule.Core;
using DalnoNex.Rule.Formats;
using DalnoNex.Rule.Models;
using Xunit;
using static DalnoNex.Rule.Tests.TestData;

namespace DalnoNex.Rule.Tests
{
    public class Version2ReadTests
    {
        public static IEnumerable<object[]> Rules()
        {
            yield return new object[] { "evaluation" };
            yield return new object[] { "execution" };
        }

        [Theory]
        [MemberData(nameof(Rules))]
        public void ReadsBackWhatItWrote(string kind)
        {
            List<Element> items = kind == "evaluation" ? EvaluationRule() : ExecutionRule();
            // GetXml gets a new list, so the Describe comparison uses the original order and
            // length whatever GetXml does to its argument; the elements themselves are shared.
            string xml = Version2.GetXml(new List<Element>(items), Source(), "r1", null, null, false);

            List<Element> read = Version2.LoadXml(Doc(xml), Source());

            Assert.Equal(Describe(items), Describe(read));
        }

        [Fact]
        public void KeepsNewLineAfterCommaOfTheEditorsList()
        {
            // The comma between Remind's two inputs and the NewLine right after its End must come
            // back in the same places.
            List<Element> items = new List<Element>
            {
                E(ElementType.Flow, "if"),
                E(ElementType.Field, "Paid", OperatorType.Bool), E(ElementType.Operator, "equal", OperatorType.Bool),
                E(ElementType.Value, "true", OperatorType.Bool),
                E(ElementType.Clause, "then"),
                Method(ElementType.Action, FunctionType.Name, "Remind"), Input(ElementType.Action, "Late", OperatorType.String),
                new Element { Type = ElementType.Action, FuncType = FunctionType.Comma },
                Input(ElementType.Action, "2", OperatorType.Numeric), Method(ElementType.Action, FunctionType.End, "Remind"),
                E(ElementType.NewLine),
                E(ElementType.Flow, "else"),
                Method(ElementType.Action, FunctionType.Name, "Notify"), Input(ElementType.Action, "Soon", OperatorType.String),
                Method(ElementType.Action, FunctionType.End, "Notify")
            };
            string xml = Version2.GetXml(new List<Element>(items), Source(), "r1", null, null, false);

            Assert.Equal(Describe(items), Describe(Version2.LoadXml(Doc(xml), Source())));
        }

        [Fact]
        public void ReadsRuleLayoutAndKeepsWhatTheSourceLacks()
        {
            // Neither Gone nor Vanished is in the source, and a top-level and with no if still
            // reads as an if flow. The notEqual with an empty value reads as isNotNull. Vanished's
            // value parameter is not kept. Line index 4 with tabs 2 puts a NewLine and two Tabs at
            // position 4, counting from 0 at the if.
            string xml = "<rule xmlns='" + Xml.RuleNamespace + "'><definition><and>" +
                "<condition type='notEqual'><property name='Gone' /><value /></condition>" +
                "<condition type='equal'><method name='Vanished' type='Shop.Old, Shop'><value>1</value></method><value>2</value></condition>" +
                "</and></definition><format><lines><line index='4' tabs='2' /></lines></format></rule>";

            List<Element> read = Version2.LoadXml(Doc(xml), Source());

            Assert.Equal(
                "Flow/None/None/None/if\n" +
                "Field/None/None/None/Gone/NotFound\n" +
                "Operator/None/None/None/isNotNull\n" +
                "Clause/None/None/None/and\n" +
                "NewLine/None/None/None/\n" +
                "Tab/None/None/None/\n" +
                "Tab/None/None/None/\n" +
                "Function/Name/None/None/Vanished/NotFound\n" +
                "Function/End/None/None/Vanished/NotFound\n" +
                "Operator/None/None/None/equal\n" +
                "Value/None/None/None/2\n", Describe(read));
        }

        [Fact]
        public void RefusesUnknownNamespace()
        {
            // A root in a namespace other than the rule namespace is refused with m102.
            MalformedXmlException ex = Assert.Throws<MalformedXmlException>(() =>
                Version2.LoadXml(Doc("<dalnonex xmlns='urn:other'><rule /></dalnonex>"), Source()));

            Assert.Equal("m102", ex.Code);
        }

        [Fact]
        public void RefusesActionWithOtherParameterCount()
        {
            // Notify takes one input in the source, but here it is called with none, which gives
            // e102.
            string xml = "<rule xmlns='" + Xml.RuleNamespace + "'><definition><if><clause><condition type='equal'>" +
                "<property name='Paid' /><value>true</value></condition></clause>" +
                "<then><method name='Notify' /></then></if></definition><format><lines /></format></rule>";

            MalformedXmlException ex = Assert.Throws<MalformedXmlException>(() => Version2.LoadXml(Doc(xml), Source()));

            Assert.Equal("e102", ex.Code);
        }

        [Fact]
        public void RefusesSourceFunctionWithoutReturns()
        {
            // Broken has no returns element in the source, so reading a rule that compares its
            // result gives s127.
            string xml = "<rule xmlns='" + Xml.RuleNamespace + "'><definition><condition type='equal'>" +
                "<method name='Broken' /><value>1</value></condition></definition><format><lines /></format></rule>";

            SourceException ex = Assert.Throws<SourceException>(() => Version2.LoadXml(Doc(xml), Source()));

            Assert.Equal("s127", ex.Code);
        }
    }
}
