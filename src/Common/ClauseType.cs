using System;
using System.Web;

namespace DalnoNex.Rule.Common
{
    /// <summary>
    /// Represents the conditional operator of expression condition in the Rule Area.
    /// </summary>
    [Obsolete]
    public enum ClauseType
    {
        /// <summary>
        /// And operator.
        /// </summary>
        And,
        /// <summary>
        /// Or operator.
        /// </summary>
        Or,
        /// <summary>
        /// Then clause.
        /// </summary>
        Then
    }
}
