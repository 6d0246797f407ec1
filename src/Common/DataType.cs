using System;

namespace DalnoNex.Rule.Common
{
    /// <summary>
    /// Data type of a rule field model property, which decides the operators it gets by default.
    /// </summary>
    public enum DataType
    {
        String,
        Numeric,
        Date,
        Time,
        Bool,
        Enum
    }
}
