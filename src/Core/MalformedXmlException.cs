namespace DalnoNex.Rule.Core
{
    /// <summary>
    /// The stored rule XML is not in the form that its format expects.
    /// </summary>
    public class MalformedXmlException : RuleException
    {
        public MalformedXmlException(string code) : base(code)
        {
        }

        public MalformedXmlException(string code, string[] args) : base(code, args)
        {
        }
    }
}
