namespace DalnoNex.Rule.Core
{
    /// <summary>
    /// The rule elements or the stored rule break the rule's structure.
    /// </summary>
    public class InvalidRuleException : RuleException
    {
        public InvalidRuleException(string code) : base(code)
        {
        }

        public InvalidRuleException(string code, string[] args) : base(code, args)
        {
        }
    }
}
