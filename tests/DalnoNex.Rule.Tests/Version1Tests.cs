/*
 * Tests the format-1 rule XML. It writes an element list with Version1.GetXml against the shared
 * source and reads rules with Version1.LoadXml, with and without hidden parameters. It also
 * converts a rule read from format 1 into format 2 and back, and checks the error codes for a
 * missing rule node or malformed content. Written output is compared as exact InnerXml and read
 * output as Describe text.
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
    public class Version1Tests
    {
        /// <summary>
        /// The body uses the format-1 operator names "is" and "isNot" and XML-escaped text in its
        /// value. Reading maps them to equal and notEqual, which is why the round trip test
        /// replaces them before comparing.
        /// </summary>
        private const string RuleBody =
            "<if><field propertyName=\"Name\" dataType=\"string\" maxLength=\"50\" /><operator type=\"is\" dataType=\"string\" />" +
            "<value dataType=\"string\">Tom &amp; \"J\" &lt;L&gt;</value><clause type=\"and\" />" +
            "<function methodName=\"Discount\" class=\"Shop.Rules\" assembly=\"Shop\"><source />" +
            "<input dataType=\"numeric\" type=\"input\" min=\"0\" max=\"100\" allowDecimal=\"false\">10</input>" +
            "<constant dataType=\"string\" value=\"x\" />" +
            "<returns type=\"numeric\" min=\"0\" max=\"100\" allowDecimal=\"true\" allowCalculation=\"false\" /></function>" +
            "<operator type=\"isNot\" dataType=\"numeric\" /><value dataType=\"numeric\">5</value><clause type=\"then\" />" +
            "<action methodName=\"SetPriority\" class=\"Shop.Mail\" assembly=\"Shop\">" +
            "<input dataType=\"numeric\" type=\"input\" min=\"1\" max=\"5\" allowDecimal=\"false\">3</input></action></if>";

        private static XmlDocument Rule(string body)
        {
            // Unlike format 2, the wrapper has no namespace. Only the webrule attribute is checked
            // after writing.
            return Doc("<dalnonex><rule webrule=\"1.0.0.0\" utc=\"now\">" + body + "</rule></dalnonex>");
        }

        [Fact]
        public void WritesRule()
        {
            Element name = E(ElementType.Field, "Name", OperatorType.String);
            name.Max = 50;
            Element placed = E(ElementType.Field, "Placed", OperatorType.Date);
            placed.Format = "yyyy-MM-dd";
            Element shipping = E(ElementType.Field, "Shipping", OperatorType.Numeric);
            shipping.Min = 0;
            shipping.Max = 500;
            shipping.Dec = shipping.Cal = true;
            Element priority = Input(ElementType.Action, "3", OperatorType.Numeric);
            priority.Min = 1;
            priority.Max = 5;
            // In the expected output, parentheses become a group and the bracketed calculation
            // becomes a calculation element. The C# text a \"b\" is written as a "b", and the
            // Shipping limits appear as min, max, allowDecimal and allowCalculation.
            List<Element> items = new List<Element>
            {
                E(ElementType.Flow, "if"),
                name, E(ElementType.Operator, "equal", OperatorType.String), E(ElementType.Value, "a \\\"b\\\"", OperatorType.String),
                E(ElementType.Clause, "or"),
                E(ElementType.LeftParenthesis),
                placed, E(ElementType.Operator, "less", OperatorType.Date), E(ElementType.Value, "2026-01-01", OperatorType.Date),
                E(ElementType.Clause, "and"),
                shipping, E(ElementType.Operator, "greater", OperatorType.Numeric),
                E(ElementType.LeftBracket), Calc(CalculationType.Number, "2"), Calc(CalculationType.Multiplication),
                Calc(CalculationType.Field, "Total"), E(ElementType.RightBracket),
                E(ElementType.RightParenthesis),
                E(ElementType.NewLine), E(ElementType.Tab),
                E(ElementType.Clause, "then"),
                Method(ElementType.Action, FunctionType.Name, "SetPriority"), priority,
                Method(ElementType.Action, FunctionType.End, "SetPriority")
            };

            // GetXml returns text, so it is parsed again to reach the rule node.
            XmlNode rule = Doc(Version1.GetXml(items, Source())).SelectSingleNode("/dalnonex/rule");

            Assert.NotNull(rule.Attributes["webrule"]);
            Assert.Equal(
                "<if><field propertyName=\"Name\" dataType=\"string\" maxLength=\"50\" /><operator type=\"equal\" dataType=\"string\" />" +
                "<value dataType=\"string\">a \"b\"</value><clause type=\"or\" />" +
                "<group><field propertyName=\"Placed\" dataType=\"date\" format=\"yyyy-MM-dd\" /><operator type=\"less\" dataType=\"date\" />" +
                "<value dataType=\"date\">2026-01-01</value><clause type=\"and\" />" +
                "<field propertyName=\"Shipping\" dataType=\"numeric\" min=\"0\" max=\"500\" allowDecimal=\"true\" allowCalculation=\"true\" />" +
                "<operator type=\"greater\" dataType=\"numeric\" />" +
                "<calculation><number>2</number><multiply /><property name=\"Total\" /></calculation></group>" +
                "<newLine /><tab /><clause type=\"then\" />" +
                "<action methodName=\"SetPriority\" class=\"Shop.Mail\" assembly=\"Shop\">" +
                "<input dataType=\"numeric\" type=\"input\" min=\"1\" max=\"5\" allowDecimal=\"false\">3</input></action></if>",
                rule.InnerXml);
        }

        [Fact]
        public void ReadsRuleWithAndWithoutHiddenParameters()
        {
            // Calc is not in the source, so the parameters come only from the rule XML. It has one
            // hidden parameter of each kind: source, string constant and enum constant.
            XmlDocument rule = Rule(
                "<if><function methodName=\"Calc\"><source />" +
                "<input dataType=\"numeric\" type=\"input\" min=\"0\" max=\"9\" allowDecimal=\"false\">1</input>" +
                "<constant dataType=\"string\" value=\"c\" />" +
                // GetXml writes no class for an enum constant, nor for an enum input without one.
                "<constant dataType=\"enum\" value=\"2\" /><input dataType=\"enum\" type=\"input\">3</input>" +
                "<input dataType=\"numeric\" type=\"field\" propertyName=\"Total\" />" +
                "<returns type=\"bool\" /></function><operator type=\"is\" dataType=\"bool\" /><value dataType=\"bool\">true</value></if>");
            // The "is" operator is read back as equal, as in the round trip test.
            string head = "Flow/None/None/None/if\nFunction/Name/None/None/Calc\n";
            string tail = "Function/End/None/None/Calc\nOperator/None/None/None/equal\nValue/None/None/None/true\n";

            // With true, the source parameter (empty value) and both constants stay as Param
            // elements with no commas between them. The field input reads its propertyName, Total,
            // as its value.
            Assert.Equal(head +
                "Function/Param/Source/None/\nFunction/Param/Input/None/1\nFunction/Param/Constant/None/c\n" +
                "Function/Param/Constant/None/2\nFunction/Param/Input/None/3\nFunction/Param/Input/None/Total\n" + tail, Describe(Version1.LoadXml(rule, true)));
            // With false, the source and constants are dropped, and Comma elements separate the
            // three remaining inputs.
            Assert.Equal(head +
                "Function/Param/Input/None/1\nFunction/Comma/None/None/\nFunction/Param/Input/None/3\n" +
                "Function/Comma/None/None/\nFunction/Param/Input/None/Total\n" + tail,
                Describe(Version1.LoadXml(rule, false)));
        }

        [Fact]
        public void RuleReadFromVersion1IsWrittenAgainInBothFormats()
        {
            // Reading with hidden parameters keeps Discount's source and constant, which format 1
            // needs in order to write them back.
            List<Element> items = Version1.LoadXml(Rule(RuleBody), true);

            XmlNode again = Doc(Version1.GetXml(items, Source())).SelectSingleNode("/dalnonex/rule");
            // Writing again must reproduce the body exactly, apart from the operator names that
            // reading changed.
            Assert.Equal(RuleBody.Replace("type=\"is\"", "type=\"equal\"").Replace("type=\"isNot\"", "type=\"notEqual\""), again.InnerXml);

            string xml = Version2.GetXml(items, Source(), "r1", null, null, false);
            List<Element> read = Version2.LoadXml(Doc(xml), Source());
            Assert.Equal(
                "Flow/None/None/None/if\n" +
                "Field/None/None/None/Name\nOperator/None/None/None/equal\n" +
                "Value/None/None/None/Tom \\u0026 \\\"J\\\" \\u003cL\\u003e\n" +
                "Clause/None/None/None/and\n" +
                "Function/Name/None/None/Discount\nFunction/Param/Input/None/10\nFunction/End/None/None/Discount\n" +
                "Operator/None/None/None/notEqual\nValue/None/None/None/5\n" +
                "Clause/None/None/None/then\n" +
                "Action/Name/None/None/SetPriority\nAction/Param/Input/None/3\nAction/End/None/None/SetPriority\n",
                Describe(read));
        }

        [Fact]
        public void RefusesRuleWithoutRuleNode()
        {
            // A document without a rule node is refused with code i125.
            InvalidRuleException ex = Assert.Throws<InvalidRuleException>(() => Version1.LoadXml(Doc("<dalnonex />"), true));

            Assert.Equal("i125", ex.Code);
        }

        /// <summary>
        /// An unknown element gives m103, and an unknown dataType on a known element gives m104.
        /// </summary>
        [Theory]
        [InlineData("<if><unknown /></if>", "m103")]
        [InlineData("<if><field propertyName=\"Name\" dataType=\"money\" /></if>", "m104")]
        public void RefusesMalformedRule(string body, string code)
        {
            MalformedXmlException ex = Assert.Throws<MalformedXmlException>(() => Version1.LoadXml(Rule(body), true));

            Assert.Equal(code, ex.Code);
        }
    }
}
