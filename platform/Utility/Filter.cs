/*
 * Describes filter conditions as data: each FilterParameter holds a field name, an operator and a
 * value, Parameter has one builder for each operator, and a FilterParameterCollection gathers
 * them.
 */
using System.Collections.Generic;

namespace TrackIt.Utility.Filter
{
    public enum FilterOperator
    {
        Equal,
        /// <summary>
        /// This operator takes no value, so Parameter.IsNull stores null as the value.
        /// </summary>
        IsNull,
        InsensitiveStartsWith
    }

    /// <summary>
    /// One condition on a property of the entities that are filtered.
    /// </summary>
    public class FilterParameter
    {
        public FilterParameter(string field, FilterOperator filterOperator, object value)
        {
            Field = field;
            Operator = filterOperator;
            Value = value;
        }

        /// <summary>
        /// The constructor is the only place that sets these, so a parameter does not change once
        /// it is built.
        /// </summary>
        public string Field { get; private set; }
        public FilterOperator Operator { get; private set; }
        public object Value { get; private set; }
    }

    public static class Parameter
    {
        public static FilterParameter Equal(string field, object value)
        {
            return new FilterParameter(field, FilterOperator.Equal, value);
        }

        public static FilterParameter IsNull(string field)
        {
            return new FilterParameter(field, FilterOperator.IsNull, null);
        }

        /// <summary>
        /// Value is typed as string here, while the stored Value is an object.
        /// </summary>
        public static FilterParameter InsensitiveStartsWith(string field, string value)
        {
            return new FilterParameter(field, FilterOperator.InsensitiveStartsWith, value);
        }
    }

    /// <summary>
    /// Conditions that all must hold.
    /// </summary>
    public class FilterParameterCollection : List<FilterParameter>
    {
    }
}
