namespace DalnoNex.Rule.Models
{
    /// <summary>
    /// Where the value of a condition on a field may come from.
    /// </summary>
    internal enum ValueInputType
    {
        /// <summary>
        /// Typed by the user or taken from another field.
        /// </summary>
        All,
        /// <summary>
        /// Typed by the user only.
        /// </summary>
        User,
        /// <summary>
        /// Taken from another field only.
        /// </summary>
        Fields
    }
}
