/*
 * Metadata for chat search filters: a flag enum of comparison operators whose Description holds
 * the SQL operator text, and an attribute that gives each filter field its value type, length and
 * allowed operators and parses incoming values. Helpers read these attributes through reflection
 * and convert snake_case names to PascalCase.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ELLERIXChat.Data
{
    public enum Condition
    {
        AND,
        OR
    }

    public enum SearchParamDataType
    {
        String,
        DateTime,
        Bool
    }

    /// <summary>
    /// Values are powers of two, so one field can allow several operators in a single combined
    /// value.
    /// </summary>
    [Flags]
    public enum OperatorMappings
    {
        [Description("=")]
        equal = 1,
        [Description("<>")]
        not_equal = 2,
        [Description("<")]
        less = 4,
        [Description("<=")]
        less_or_equal = 8,
        [Description(">")]
        greater = 16,
        [Description(">=")]
        greater_or_equal = 32
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ParamMetaInfoAttribute : Attribute
    {
        public SearchParamDataType DataType { get; set; }
        public SqlDbType SqlDbType { get; set; } = SqlDbType.NVarChar;
        public int MaxLength { get; set; }
        public bool HasMultipleOccurrences { get; set; }
        public string DBColumnName { get; set; }
        public bool WrapBySingleQuotes { get; set; }
        public OperatorMappings AllowedOperators { get; set; } = OperatorMappings.equal | OperatorMappings.not_equal;

        /// <summary>
        /// Dates parse with the invariant culture and booleans accept true or false in any case.
        /// Strings pass unchanged, with no MaxLength check in this method. dependantCondition is
        /// always empty.
        /// </summary>
        public bool IsValid(string value, out object parsed, out string dependantCondition)
        {
            dependantCondition = string.Empty;
            parsed = null;
            switch (DataType)
            {
                case SearchParamDataType.DateTime:
                    DateTime d;
                    if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                    {
                        return false;
                    }
                    parsed = d;
                    return true;
                case SearchParamDataType.Bool:
                    bool b;
                    if (!bool.TryParse(value, out b))
                    {
                        return false;
                    }
                    parsed = b;
                    return true;
                default:
                    parsed = value;
                    return true;
            }
        }
    }

    public static class DataUtil
    {
        /// <summary>
        /// "destination_id" becomes "DestinationId"; empty pieces from doubled underscores are
        /// dropped, so "a__b" becomes "AB".
        /// </summary>
        public static string RevertFromSnakeCase(string name)
        {
            return string.Concat(name.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
        }

        /// <summary>
        /// Falls back to a fresh default attribute (NVarChar, equal and not_equal allowed) when the
        /// member has no attribute or when the value matches no single field, such as a combined
        /// flag value.
        /// </summary>
        public static ParamMetaInfoAttribute ParamMetaInfo(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field == null ? new ParamMetaInfoAttribute() : field.GetCustomAttribute<ParamMetaInfoAttribute>() ?? new ParamMetaInfoAttribute();
        }

        public static OperatorMappings AllowedOperators(Enum value)
        {
            return ParamMetaInfo(value).AllowedOperators;
        }

        /// <summary>
        /// A combined flags value such as equal | less prints as "equal, less", finds no field, and
        /// is returned as that text instead of an operator.
        /// </summary>
        public static string Description(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute description = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return description == null ? value.ToString() : description.Description;
        }
    }
}
