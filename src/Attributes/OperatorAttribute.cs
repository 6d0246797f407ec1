using System;
using DalnoNex.Rule.Common;

namespace DalnoNex.Rule.Attributes
{
    /// <summary>
    /// Defines custom operators for rule field model property. 
    /// Each value-containing clause should have rule field assigned to it.
    /// There is no need to explicitly define operator attributes for the built-in data types:
    ///   string, numeric, date, time, datetime, boolean.
    /// </summary>
    [System.Obsolete]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class OperatorAttribute : Attribute
    {
        /// <summary>
        /// Rule field model property data type for this attribute.
        /// </summary>
        public DataType Type
        {
            get;
            private set;
        }

        /// <summary>
        /// A list of operators which may be used with model property.
        /// </summary>
        public IncludedOperator IncludedOperators
        {
            get;
            private set;
        }

        #region Operators

        /// <summary>
        /// Display name that corresponds to "Is" operator. 
        /// For data types: string, numeric, date, time, datetime, boolean.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String Is
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Is Not" operator. 
        /// For data types: string, numeric, date, time, datetime, boolean.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String IsNot
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Contains" operator. 
        /// For data types: string.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String Contains
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Does Not Contain" operator. 
        /// For data types: string.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String DoesNotContain
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Starts With" operator. 
        /// For data types: string.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String StartsWith
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Does Not Start With" operator. 
        /// For data types: string.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String DoesNotStartWith
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Ends With" operator. 
        /// For data types: string.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String EndsWith
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Does Not End With" operator. 
        /// For data types: string.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String DoesNotEndWith
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Less" operator. 
        /// For data types: numeric, date, time, datetime.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String Less
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Less Or Equal" operator. 
        /// For data types: numeric, date, time, datetime.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String LessOrEqual
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Greater" operator. 
        /// For data types: numeric, date, time, datetime.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String Greater
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Greater Or Equal" operator. 
        /// For data types: numeric, date, time, datetime.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String GreaterOrEqual
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Is Null" operator. 
        /// For data types: string, numeric, date, time, datetime.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String IsNull
        {
            get;
            set;
        }

        /// <summary>
        /// Display name that corresponds to "Is Not Null" operator. 
        /// For data types: string, numeric, date, time, datetime.
        /// </summary>
        [System.Obsolete("Use help XML document to set operator display names. See Web Rule online documentation for details.")]
        public String IsNotNull
        {
            get;
            set;
        }
        #endregion

        /// <summary>
        /// Defines custom operators for rule field model property. 
        /// Each value-containing clause should have rule field assigned to it.
        /// There is no need to explicitly define operator attributes for the built-in data types:
        ///   string, numeric, date, time, datetime, boolean.
        /// </summary>
        /// <param name="type">Data type.</param>
        public OperatorAttribute(DataType type)
        {
            // Type is stored before the switch so the overload below, which chains here first,
            // also keeps it.
            Type = type;

            // assign default operators according to model property data type.
            switch (type)
            {
                // Bool gets no IsNot, so a boolean field can only be compared with Is or checked
                // for null.
                case DataType.Bool: 
                    IncludedOperators = IncludedOperator.Equal | IncludedOperator.IsNull | IncludedOperator.IsNotNull; 
                    break;
                // Enum gets only equality operators. It has no null checks and no ordering.
                case DataType.Enum: 
                    IncludedOperators = IncludedOperator.Equal | IncludedOperator.NotEqual; 
                    break;
                // Numeric, Date and Time share the ordering comparisons and the null checks. None
                // of the text-matching operators apply to them.
                case DataType.Numeric: case DataType.Date: case DataType.Time:
                    IncludedOperators = IncludedOperator.Equal | IncludedOperator.NotEqual | IncludedOperator.Less | 
                        IncludedOperator.LessOrEqual | IncludedOperator.Greater | IncludedOperator.GreaterOrEqual | 
                        IncludedOperator.IsNull | IncludedOperator.IsNotNull;
                    break;
                // Every other DataType, including String, falls through to the full text-matching
                // set plus the null checks. A new DataType member lands here unless it gets its
                // own case.
                default: 
                    IncludedOperators = IncludedOperator.Equal | IncludedOperator.NotEqual | IncludedOperator.Contains | 
                        IncludedOperator.DoesNotContain | IncludedOperator.StartsWith | IncludedOperator.EndsWith | 
                        IncludedOperator.DoesNotStartWith | IncludedOperator.DoesNotEndWith | 
                        IncludedOperator.IsNull | IncludedOperator.IsNotNull;
                    break;
            }
        }

        /// <summary>
        /// Defines custom operators for field content. 
        /// Each value-containing clause should have rule field assigned to it.
        /// </summary>
        /// <param name="type">Data type.</param>
        /// <param name="includedOperators">Operators to include for this field.</param>
        public OperatorAttribute(DataType type, IncludedOperator includedOperators) : this(type)
        {
            // This runs after this(type) has filled in the defaults. The caller's flags therefore
            // replace the defaults completely instead of adding to them. For example, passing only
            // IncludedOperator.Equal leaves just Equal, even for a numeric type.
            IncludedOperators = includedOperators;
        }
    }
}
