using System;
using System.Globalization;
using System.Text;
using DalnoNex.Rule.Common;
using DalnoNex.Rule.Core;
using DalnoNex.Rule.Models;
using Encoder = DalnoNex.Rule.Core.Encoder;


namespace DalnoNex.Rule.Client
{
    /// <summary>
    /// Contains initialization data for string rule field.
    /// </summary>
    internal class StringField : Field
    {
        /// <summary>
        /// Max length for string field.
        /// </summary>
        public Decimal? Max { get; set; }

        public StringField() : base()
        {
        }

        /// <summary>
        /// Converts the string field model property to client-side auxiliary object notation representation.
        /// </summary>
        public override string ToString()
        {
            // The layout matches DateField, with "max" in place of "f". The key names and their
            // order make up the notation the browser editor reads.
            var s = new StringBuilder("{");
            s.Append("\"n\":\"").Append(Encoder.Sanitize(Name));
            s.Append("\",\"v\":\"").Append(Value);
            if (!String.IsNullOrWhiteSpace(Description))
            {
                s.Append("\",\"d\":\"").Append(Encoder.Sanitize(Description));
            }
            s.Append("\",\"o\":").Append(int.Parse(Enum.Format(typeof(OperatorType), DataType, "D")));
            s.Append(",\"ai\":").Append(int.Parse(Enum.Format(typeof(ValueInputType), ValueInputType, "D")));
            s.Append(",\"t\":").Append(int.Parse(Enum.Format(typeof(ElementType), Type, "D")));
            // Max is appended unquoted, as a number or null, and "max" follows "t" directly, with
            // no string left open.
            s.Append(",\"max\":").Append(Max.HasValue ? Max.Value.ToString(CultureInfo.InvariantCulture) : "null");
            // The JSON literals true and false are written here, not Boolean.ToString output.
            s.Append(",\"l\":").Append(Nullable ? "true" : "false").Append("}");

            return s.ToString();
        }
    }
}
