using System.Collections.Generic;
using System.Xml;
using DalnoNex.Rule.Core;

namespace DalnoNex.Rule.Models
{
    /// <summary>
    /// One condition gathered from the element list: a field or function, its operator, and a
    /// value or calculation.
    /// </summary>
    internal class RuleCondition
    {
        public Element Field { get; set; }
        public Element Operator { get; set; }
        public Element Value { get; set; }
        public XmlElement Calculation { get; set; }
        public List<Element> Parameters { get; set; }
        public List<Element> MethodParameters { get; set; }
        public bool IsFirstParamMethod { get; set; }

        /// <summary>
        /// True once the condition has a field and an operator, and a value, a calculation or a
        /// null-check operator.
        /// </summary>
        public bool Valid
        {
            get
            {
                return Field != null && Operator != null &&
                    (Value != null || Calculation != null || RuleValidator.IsNullableOperator(Operator.Value));
            }
        }

        public RuleCondition()
        {
            Parameters = new List<Element>();
        }
    }
}
