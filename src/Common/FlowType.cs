using System;
using System.Web;

namespace DalnoNex.Rule.Common
{
    /// <summary>
    /// The enumeration to specify the element's flow type.
    /// </summary>
    [Obsolete]
    public enum FlowType
    {
        /// <summary>
        /// Members carry the default values 0, 1 and 2, so stored numbers depend on this order.
        /// </summary>
        If,
        ElseIf,
        Else
    }
}
