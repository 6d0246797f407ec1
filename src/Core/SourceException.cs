namespace DalnoNex.Rule.Core
{
    /// <summary>
    /// The source document lacks what the rule names, or holds it in a wrong form.
    /// </summary>
    public class SourceException : RuleException
    {
        public SourceException(string code) : base(code)
        {
        }

        public SourceException(string code, string[] args) : base(code, args)
        {
        }
    }
}
