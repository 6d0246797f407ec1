using System;

namespace DalnoNex.Rule.Core
{
    /// <summary>
    /// Base of the rule library's exceptions. It carries an error code, such as "i125", and the
    /// code's arguments; its message is the code followed by the arguments.
    /// </summary>
    public class RuleException : Exception
    {
        public string Code { get; private set; }
        public string[] Arguments { get; private set; }

        public RuleException(string code) : this(code, new string[0])
        {
        }

        public RuleException(string code, string[] args)
            : base(args == null || args.Length == 0 ? code : code + ": " + String.Join(", ", args))
        {
            Code = code;
            Arguments = args ?? new string[0];
        }
    }
}
