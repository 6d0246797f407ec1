/*
 * Checks which comparison operators OperatorAttribute allows. Built from a data type alone, it
 * takes that type's default flag set. Built with an explicit IncludedOperator value, it uses that
 * value in place of the defaults and keeps the type.
 */
using DalnoNex.Rule.Attributes;
using DalnoNex.Rule.Common;
using Xunit;

namespace DalnoNex.Rule.Tests
{
    public class OperatorAttributeTests
    {
        /// <summary>
        /// Flag groups shared by the expected values below are combined with bitwise OR.
        /// </summary>
        private const IncludedOperator Ordering = IncludedOperator.Less | IncludedOperator.LessOrEqual | IncludedOperator.Greater | IncludedOperator.GreaterOrEqual;
        private const IncludedOperator Nulls = IncludedOperator.IsNull | IncludedOperator.IsNotNull;
        private const IncludedOperator Text = IncludedOperator.Contains | IncludedOperator.DoesNotContain | IncludedOperator.StartsWith |
            IncludedOperator.DoesNotStartWith | IncludedOperator.EndsWith | IncludedOperator.DoesNotEndWith;

        /// <summary>
        /// Bool allows Equal and the null checks but not NotEqual, and Enum allows equality only,
        /// with no null checks.
        /// </summary>
        [Theory]
        [InlineData(DataType.Numeric, IncludedOperator.Equal | IncludedOperator.NotEqual | Ordering | Nulls)]
        [InlineData(DataType.Bool, IncludedOperator.Equal | Nulls)]
        [InlineData(DataType.Enum, IncludedOperator.Equal | IncludedOperator.NotEqual)]
        [InlineData(DataType.String, IncludedOperator.Equal | IncludedOperator.NotEqual | Text | Nulls)]
        public void GivesOperatorsOfDataType(DataType type, IncludedOperator expected)
        {
            Assert.Equal(expected, new OperatorAttribute(type).IncludedOperators);
        }

        [Fact]
        public void ExplicitListReplacesDefaults()
        {
            OperatorAttribute attribute = new OperatorAttribute(DataType.Numeric, IncludedOperator.Equal);

            Assert.Equal(IncludedOperator.Equal, attribute.IncludedOperators);
            Assert.Equal(DataType.Numeric, attribute.Type);
        }
    }
}
