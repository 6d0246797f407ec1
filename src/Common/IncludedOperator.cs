using System;
using System.Web;

namespace DalnoNex.Rule.Common
{
    /// <summary>
    /// Contains supported operators to include in the AvailableOperators property.
    /// </summary>
    [Obsolete]
    public enum IncludedOperator
    {
        /// <summary>
        /// Each value is a distinct power of two, so members combine with bitwise OR. Zero means no
        /// operator, and a new member needs the next unused bit.
        /// </summary>
        Equal = 1,
        NotEqual = 2,
        IsNull = 4,
        IsNotNull = 8,
        Less = 16,
        LessOrEqual = 32,
        Greater = 64,
        GreaterOrEqual = 128,
        Contains = 256,
        DoesNotContain = 512,
        EndsWith = 1024,
        DoesNotEndWith = 2048,
        StartsWith = 4096,
        DoesNotStartWith = 8192
    }
}
