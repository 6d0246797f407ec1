using System;
using DalnoNex.Rule.Common;

namespace DalnoNex.Rule.Attributes
{
    /// <summary>
    /// Defines criterion clause type. 
    /// This attribute (either inherited or provided in constructor) 
    /// should be assigned to each model class in model object tree.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    [System.Obsolete]
    public sealed class ClauseAttribute : Attribute
    {
        /// <summary>
        /// Clause type.
        /// </summary>
        public ClauseType Type
        {
            get; 
            private set;
        }

        /// <summary>
        /// Name to display on UI for this rule clause className value 
        /// or for underlying property's name are client names is not supplied.
        /// </summary>
        [System.Obsolete("Use Help XML document to set clause display names. See Web Rule online documentation for details.")]
        public String DisplayName
        {
            get;
            private set;
        }

        /// <summary>
        /// Defines criterion clause type. 
        /// This attribute (either inherited or provided in constructor) 
        /// should be assigned to each model class in model object tree.
        /// </summary>
        /// <param name="type">Clause type.</param>
        public ClauseAttribute(ClauseType type)
        {
            // Type is the only value this attribute carries. Because Inherited is true, a derived
            // model class picks up the base class's clause type unless it declares its own.
            Type = type;
        }

        /// <summary>
        /// Defines criterion clause type. 
        /// This attribute (either inherited or provided in constructor) 
        /// should be assigned to each model class in model object tree.
        /// </summary>
        /// <param name="type">Clause type.</param>
        /// <param name="displayName">Clause display name.</param>
        [System.Obsolete("Use other constructor of ClauseAttribute type.")]
        public ClauseAttribute(ClauseType type, string displayName) : this(type)
        {
        }
    }
}
