/*
 * Serializes a date rule field into a compact JSON object string for the client, using short keys
 * such as n, v, d, o, ai, t, f and l. Name, Description and Format pass through Encoder.Sanitize,
 * while Value is appended unchanged.
 */
using System;
using System.Text;
using DalnoNex.Rule.Common;
using DalnoNex.Rule.Core;
using DalnoNex.Rule.Models;
using Encoder = DalnoNex.Rule.Core.Encoder;

namespace DalnoNex.Rule.Client
{
    /// <summary>
    /// Contains initialization data for date rule field.
    /// </summary>
    internal class DateField : Field
    {
        public String Format { get; set; }

        public DateField() : base()
        {

        }

        /// <summary>
        /// Converts the date field model property to client-side auxiliary object notation representation.
        /// </summary>
        public override string ToString()
        {
            var s = new StringBuilder("{");
            s.Append("\"n\":\"").Append(Encoder.Sanitize(Name));
            s.Append("\",\"v\":\"").Append(Value);
            // Each string value is closed by the quote that starts the next key's text, so
            // skipping d when Description is blank still leaves the quotes balanced.
            if (!String.IsNullOrWhiteSpace(Description))
            {
                s.Append("\",\"d\":\"").Append(Encoder.Sanitize(Description));
            }
            // Enum.Format with "D" gives the enum's decimal value, and int.Parse turns it back
            // into an unquoted JSON number.
            s.Append("\",\"o\":").Append(int.Parse(Enum.Format(typeof(OperatorType), DataType, "D")));
            s.Append(",\"ai\":").Append(int.Parse(Enum.Format(typeof(ValueInputType), ValueInputType, "D")));
            s.Append(",\"t\":").Append(int.Parse(Enum.Format(typeof(ElementType), Type, "D")));
            s.Append(",\"f\":\"").Append(Encoder.Sanitize(Format));
            s.Append("\",\"l\":").Append(Nullable ? "true" : "false").Append("}");

            return s.ToString();
        }
    }
}
