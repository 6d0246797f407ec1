namespace DalnoNex.Rule.Models
{
    /// <summary>
    /// A new line of the rule as shown in the editor: its index in the element list and the
    /// number of tabs that follow it.
    /// </summary>
    internal class RuleLine
    {
        public int Index { get; set; }
        public int Tabs { get; set; }

        public RuleLine(int index)
        {
            Index = index;
        }
    }
}
