using System;
using DalnoNex.Rule.Common;

namespace DalnoNex.Rule.Attributes
{
    /// <summary>
    /// Defines type for flow statement in rule tree. 
    /// Each clause should not have type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    [System.Obsolete]
    public sealed class FlowAttribute : Attribute
    {
        /// <summary>
        /// Flow type.
        /// </summary>
        public FlowType Type
        {
            get;
            private set;
        }

        /// <summary>
        /// Defines type for flow statement in rule tree. 
        /// Each clause should not have type.
        /// </summary>
        /// <param name="type">Flow type.</param>
        public FlowAttribute(FlowType type)
        {
            // As with ClauseAttribute, Type is the only state set here. Inherited is true, so
            // subclasses receive the base class's flow type.
            Type = type;
        }

        /// <summary>
        /// Defines type for flow statement in rule tree. 
        /// Each clause should not have type.
        /// </summary>
        /// <param name="type">Flow type.</param>
        /// <param name="displayName">Flow display name.</param>
        [System.Obsolete("Use other constructor of FlowAttribute type.")]
        public FlowAttribute(FlowType type, string displayName) : this(type)
        {
        }

        /// <summary>
        /// Name to display on UI for this rule flow className value 
        /// or for underlying property's name are client names is not supplied.
        /// </summary>
        [System.Obsolete("Use Help XML document to set flow display names. See Web Rule online documentation for details.")]
        public String DisplayName
        {
            get;
            private set;
        }
    }
}
