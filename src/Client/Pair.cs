using System;
using System.Text;
using Encoder = DalnoNex.Rule.Core.Encoder;

namespace DalnoNex.Rule.Client
{
    /// <summary>
    /// One member of an enum field: its numeric value and its display name.
    /// </summary>
    internal class Pair
    {
        public Int32 Value { get; set; }
        public String Name { get; set; }

        /// <summary>
        /// Converts the member to its client-side notation, such as {"v":1,"n":"Paid"}.
        /// </summary>
        public override string ToString()
        {
            StringBuilder s = new StringBuilder("{");
            s.Append("\"v\":").Append(Value);
            s.Append(",\"n\":\"").Append(Encoder.Sanitize(Name)).Append("\"}");

            return s.ToString();
        }
    }
}
