using System;
using System.Web;

namespace DalnoNex.Rule.Common
{
    /// <summary>
    /// Help String Position in the Rule Area.
    /// </summary>
    [Obsolete("Use ShowHelpString property. Since version 2.0, the Help String can be displayed only above the rule area.")]
    public enum HelpPosition
    {
        /// <summary>
        /// Display the Help String above the Rule Area.
        /// </summary>
        OnTop,
        /// <summary>
        /// Display the Help String below the Rule Area.
        /// </summary>
        OnBottom,
        /// <summary>
        /// Do not display the Help String.
        /// </summary>
        Off
    }
}
