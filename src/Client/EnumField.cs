/*
 * Serializes an enumeration field into compact JSON-like object text, built by hand with short
 * keys. The enum choices go out either as a type name under "e" or as an inline "ens" list of
 * pairs, never both.
 */
using System;
using System.Collections.Generic;
using DalnoNex.Rule.Models;
using DalnoNex.Rule.Common;
using DalnoNex.Rule.Core;

namespace DalnoNex.Rule.Client
{
    /// <summary>
    /// Represents enumeration field.
    /// </summary>
    internal class EnumField : Field
    {
        public List<Pair> Enums { get; set; }
        public string TypeFullName { get; set; }

        public EnumField()
        {
            Enums = new List<Pair>();
        }

        /// <summary>
        /// Returns a string that represents this attribute.
        /// </summary>
        /// <returns>
        /// A string that represents this attribute.
        /// </returns>
        public override string ToString()
        {
            // Name and description go through Encoder.Sanitize, but Value and TypeFullName are
            // appended unchanged. Each string append leaves its closing quote to the next append,
            // which is why the numeric keys start with a quote.
            System.Text.StringBuilder val = new System.Text.StringBuilder("{");

            val.Append("\"n\":\"").Append(Encoder.Sanitize(this.Name));
            val.Append("\",\"v\":\"").Append(this.Value);

            if (!string.IsNullOrWhiteSpace(this.Description))
            {
                val.Append("\",\"d\":\"").Append(Encoder.Sanitize(this.Description));
            }

            // Enum.Format with "D" gives the underlying number as text, and int.Parse turns it
            // into an unquoted number. For example, a member whose value is 3 writes "o":3. The
            // "o" key formats DataType as an OperatorType.
            val.Append("\",\"o\":").Append(int.Parse(Enum.Format(typeof(OperatorType), this.DataType, "D")));
            val.Append(",\"ai\":").Append(int.Parse(Enum.Format(typeof(ValueInputType), this.ValueInputType, "D")));
            val.Append(",\"t\":").Append(int.Parse(Enum.Format(typeof(ElementType), this.Type, "D")));
            val.Append(",\"l\":").Append(this.Nullable ? "true" : "false");

            // A non-empty TypeFullName wins, and Enums is then ignored. Otherwise an empty list
            // still writes "ens":[].
            if (!string.IsNullOrEmpty(this.TypeFullName))
            {
                val.Append(",\"e\":\"").Append(this.TypeFullName).Append("\"");
            }
            else
            {
                // The flag puts commas only between pairs, so three pairs give a,b,c with no
                // trailing comma.
                bool first = true;

                val.Append(",\"ens\":[");
                foreach (Pair pair in Enums)
                {
                    if (!first) { val.Append(","); }
                    else { first = false; }
                    val.Append(pair.ToString());
                }
                val.Append("]");
            }

            val.Append("}");

            return val.ToString();
        }
    }
}
