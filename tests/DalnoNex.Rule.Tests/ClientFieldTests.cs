/*
 * Checks the JSON text that the client field models produce from ToString. It covers the exact
 * keys, their order and the default flags of a numeric field. It checks that limits are written as
 * culture-independent numbers, and that unset limits become null. It also checks that quotes,
 * backslashes and angle brackets in string, date and enum fields are escaped. Most tests parse the
 * output with System.Text.Json, so output that is not valid JSON fails at the parse.
 */
using System.Globalization;
using System.Text.Json;
using DalnoNex.Rule.Client;
using DalnoNex.Rule.Models;
using Xunit;

namespace DalnoNex.Rule.Tests
{
    public class ClientFieldTests
    {
        [Fact]
        public void WritesNumericField()
        {
            NumericField field = new NumericField { Name = "Total", Value = "Total", DataType = OperatorType.Numeric, Type = ElementType.Field, Min = 0, Max = 5 };

            // The exact string pins the short keys and their order. The initializer never sets ai,
            // dec, cal, i or l, so the values 0, true, false, true and false here are what
            // ToString writes by default.
            Assert.Equal("{\"n\":\"Total\",\"v\":\"Total\",\"o\":2,\"ai\":0,\"t\":1,\"max\":5,\"min\":0,\"dec\":true,\"cal\":false,\"i\":true,\"l\":false}",
                field.ToString());
        }

        [Fact]
        public void WritesLimitsAsJsonNumbersOrNull()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal separator, so 99.5 formatted with the current
            // culture would read "99,5" and fail the number check. The finally block restores the
            // thread's culture so that later tests are not affected.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                JsonElement numeric = JsonDocument.Parse(new NumericField { Name = "Total", Max = 99.5m }.ToString()).RootElement;
                Assert.Equal(99.5m, numeric.GetProperty("max").GetDecimal());
                // Min is never set here, so an unset limit must come out as JSON null rather than
                // 0. The next line checks the same rule for a string field's max.
                Assert.Equal(JsonValueKind.Null, numeric.GetProperty("min").ValueKind);
                Assert.Equal(JsonValueKind.Null, JsonDocument.Parse(new StringField { Name = "Name" }.ToString()).RootElement.GetProperty("max").ValueKind);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void WritesStringDateAndEnumFieldsAsValidNotation()
        {
            // The name mixes a quote, angle brackets, an ampersand and a backslash, and each must
            // parse back unchanged.
            string name = "Say \"hi\" <b> & \\ bye";
            StringField text = new StringField { Name = name, Value = "Name", Description = "d\"", DataType = OperatorType.String, Max = 50, Nullable = true };
            DateField date = new DateField { Name = "Placed", Value = "Placed", DataType = OperatorType.Date, Format = "yyyy-MM-dd" };
            EnumField status = new EnumField { Name = "Status", Value = "Status", DataType = OperatorType.Enum };
            status.Enums.Add(new Pair { Value = 1, Name = "Open" });
            status.Enums.Add(new Pair { Value = 2, Name = "\"Closed\"" });

            JsonElement t = JsonDocument.Parse(text.ToString()).RootElement;
            Assert.Equal(name, t.GetProperty("n").GetString());
            Assert.Equal("d\"", t.GetProperty("d").GetString());
            Assert.Equal(50, t.GetProperty("max").GetInt32());
            Assert.True(t.GetProperty("l").GetBoolean());
            // The raw text must not contain a literal '<', yet the parsed "n" still equals the
            // original name, so angle brackets are written as escapes.
            Assert.DoesNotContain("<", text.ToString());

            Assert.Equal("yyyy-MM-dd", JsonDocument.Parse(date.ToString()).RootElement.GetProperty("f").GetString());

            JsonElement ens = JsonDocument.Parse(status.ToString()).RootElement.GetProperty("ens");
            Assert.Equal(2, ens.GetArrayLength());
            Assert.Equal(2, ens[1].GetProperty("v").GetInt32());
            Assert.Equal("\"Closed\"", ens[1].GetProperty("n").GetString());

            // With TypeFullName set, the enum is named by its type in "e" and "ens" is left out,
            // even though status still holds both pairs.
            status.TypeFullName = "Shop.Status";
            JsonElement typed = JsonDocument.Parse(status.ToString()).RootElement;
            Assert.Equal("Shop.Status", typed.GetProperty("e").GetString());
            Assert.False(typed.TryGetProperty("ens", out _));
        }
    }
}
