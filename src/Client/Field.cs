using System;
using DalnoNex.Rule.Models;

namespace DalnoNex.Rule.Client
{
    /// <summary>
    /// Base of the rule fields that are written in the client notation.
    /// </summary>
    internal abstract class Field
    {
        public String Name { get; set; }

        /// <summary>
        /// The field's value as the rule stores it, such as the property name.
        /// </summary>
        public String Value { get; set; }
        public String Description { get; set; }
        public OperatorType DataType { get; set; }
        public ValueInputType ValueInputType { get; set; }
        public ElementType Type { get; set; }

        /// <summary>
        /// Whether the field may hold null.
        /// </summary>
        public Boolean Nullable { get; set; }

        protected Field()
        {
        }
    }
}
