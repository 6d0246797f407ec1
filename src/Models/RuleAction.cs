using System.Collections.Generic;

namespace DalnoNex.Rule.Models
{
    /// <summary>
    /// An action method and the parameter elements that follow it.
    /// </summary>
    internal class RuleAction
    {
        public Element Action { get; set; }
        public List<Element> Parameters { get; set; }

        public RuleAction()
        {
            Parameters = new List<Element>();
        }
    }
}
