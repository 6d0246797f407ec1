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
    /// Contains initialization data for numeric rule field.
    /// </summary>
    internal class NumericField : Field
    {
        /// <summary>
        /// Indicates whether value can contain decimal digits.
        /// </summary>
        public Boolean AllowDecimals { get; set; }

        /// <summary>
        /// Indicates whether arithmetic expressions can be used in the boxed number editor
        /// </summary>
        public Boolean AllowCalculations { get; set; }

        /// <summary>
        /// Indicates whether numeric field can be used in the calculated expressions.
        /// This property has no effect if <see cref="AllowCalculations"/> is set to <b>false</b>.
        /// </summary>
        public Boolean IncludeInCalculations { get; set; }

        /// <summary>
        /// Min numeric value for field.
        /// </summary>
        public Decimal? Min { get; set; }

        /// <summary>
        /// Max numeric value for field.
        /// </summary>
        public Decimal? Max { get; set; }

        /// <summary>
        /// Name of data source containing item with max values for this field data model property.
        /// Specified with "dataSource" property of respective <see cref="MaxAttribute"/>"/> attribute.
        /// </summary>
        public String DataSourceName { get; set; }

        public NumericField() : base()
        {
            // Decimals and inclusion in calculations default to on, while calculations themselves
            // default to off. IncludeInCalculations has no effect until AllowCalculations is set
            // to true.
            AllowDecimals = IncludeInCalculations = true;
            AllowCalculations = false;
        }

        /// <summary>
        /// Converts the numeric field model property to client-side auxiliary object notation representation.
        /// </summary>
        public override string ToString()
        {
            // This uses the same hand-built layout as the other fields, adding numeric bounds and
            // the calculation flags. Each string value is closed by the opening quote of the next
            // segment.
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
            // Max and Min are appended without quotes, so the client reads them as numbers, and an
            // unset limit as null.
            s.Append(",\"max\":").Append(Max.HasValue ? Max.Value.ToString(CultureInfo.InvariantCulture) : "null");
            s.Append(",\"min\":").Append(Min.HasValue ? Min.Value.ToString(CultureInfo.InvariantCulture) : "null");
            // "mds" is emitted only when a data source name is set. Unlike the earlier string
            // values, this one closes its own quote because the next key is unquoted.
            if (!String.IsNullOrWhiteSpace(DataSourceName))
            {
                s.Append(",\"mds\":\"").Append(DataSourceName).Append("\"");
            }
            // These flags are written as lowercase JSON literals, because Boolean.ToString would
            // give "True" or "False".
            s.Append(",\"dec\":").Append(AllowDecimals ? "true" : "false");
            s.Append(",\"cal\":").Append(AllowCalculations ? "true" : "false");
            s.Append(",\"i\":").Append(IncludeInCalculations ? "true" : "false");
            s.Append(",\"l\":").Append(Nullable ? "true" : "false").Append("}");

            return s.ToString();
        }
    }
}
