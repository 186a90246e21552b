/*
 * Turns a JSON filter tree into a SQL WHERE-clause fragment, and also reads the page size and URL
 * scheme from configuration. TryGetSearchQuery walks groups of "rules" recursively and hands each
 * leaf rule to TryPrepareParamQuery. That method checks the name against TEnum, the value through
 * IsParamValueValid and the operator against the parameter's allowed operators, then appends
 * either a parameter placeholder (when dataCol is given) or an inline literal. On any failure the
 * builder is cleared and left holding an error key, with the offending token added to
 * replacableParams. paramSeq is shared through the recursion so every placeholder name stays
 * unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ELLERIXChat.Model;
using Newtonsoft.Json.Linq;
using ELLERIXChat.Contract;
using ELLERIXChat.Classes;
using ELLERIXChat.Users;
using System.Data;
using System.Data.SqlClient;
using ELLERIXChat.Data;

namespace GarroNor.Utils
{
    public static class Util
    {
        public const int SuccessCode = 99999;
        public const string EmptyString = "";

        public static int PageSize
        {
            get
            {
                int tmpValue;
                // Falls back to 10 when the setting is missing or not an integer.
                return int.TryParse(ConfigHandler.GetConfigValue("CHAT_API_PAGESIZE"), out tmpValue) ? tmpValue : 10;
            }
        }

        public static string UrlScheme
        {
            get
            {
                var urlScheme = ConfigHandler.GetConfigValue("CHAT_API_URLSCHEME");
                // A null or empty setting falls back to Resources.DefaultUrlScheme.
                return string.IsNullOrEmpty(urlScheme) ? Resources.DefaultUrlScheme : urlScheme;
            }
        }

        public static bool TryGetSearchQuery<TEnum>(dynamic filtrationRules, out TEnum filtrationCriteria, StringBuilder queryBuilder, ref int paramSeq, ref List<string> replacableParams, Dictionary<string, dynamic> dataCol = null) where TEnum : struct
        {
            filtrationCriteria = default(TEnum);
            if (filtrationRules.rules == null)
            {
                queryBuilder.Clear();
                queryBuilder.Append("GARRONOR_SEARCHQUERY_FORMAT_NOTVALID");
                return false;
            }
            JArray searchRules = (JArray)filtrationRules.rules;
            // Only groups of two or more rules are wrapped in parentheses, so a nested group keeps
            // its precedence while a single rule is appended bare.
            if (searchRules.Count > 1)
            {
                queryBuilder.Append("(");
            }
            for (int i = 0; i < searchRules.Count; i++)
            {
                dynamic rule = searchRules[i];
                // A rule without its own condition is a leaf, and one with a condition is a nested
                // group handled by recursion; filtrationCriteria ends up holding the enum value of
                // the last leaf parsed.
                if (rule.condition == null)
                {
                    if (!TryPrepareParamQuery<TEnum>(rule, out filtrationCriteria, queryBuilder, ref paramSeq, ref replacableParams, dataCol))
                    {
                        return false;
                    }
                    
                }
                else if (!TryGetSearchQuery<TEnum>(rule, out filtrationCriteria, queryBuilder, ref paramSeq, ref replacableParams, dataCol))
                {
                    return false;
                }
                // The joining condition goes between rules, never after the last: three leaves a,
                // b, c with a parsed condition X give "(a X b X c)".
                if (searchRules.Count > 1 && i < searchRules.Count - 1)
                {
                    // A group's condition is required only when it holds more than one rule.
                    if (filtrationRules.condition == null) {
                        queryBuilder.Clear();
                        queryBuilder.Append("GARRONOR_SEARCHQUERY_FORMAT_NOTVALID");
                        return false;
                    }
                    Condition conditionType;
                    string condition = (string)filtrationRules.condition;
                    if (!Enum.TryParse(condition, true, out conditionType))
                    {
                        queryBuilder.Clear();
                        queryBuilder.Append("GARRONOR_CONDITION_NOTVALID");
                        return false;
                    }
                    queryBuilder.Append(string.Format(" {0} ", conditionType));
                }
            }
            if (searchRules.Count > 1)
            {
                queryBuilder.Append(")");
            }
            return true;
        }

        private static bool TryPrepareParamQuery<TEnum>(dynamic rule, out TEnum filtrationCriteria, StringBuilder queryBuilder, ref int paramSeq, ref List<string> replacableParams, Dictionary<string, dynamic> dataCol = null) where TEnum : struct
        {
            filtrationCriteria = default(TEnum);
            Enum searchParam;
            ParamMetaInfoAttribute paramInfoAttribute;
            object paramValue;
            string dependantCondition;
            OperatorMappings op;
            bool hasValidOperator;
             
            if (rule.param_name == null || rule.@operator == null || rule.param_value == null)
            {
                queryBuilder.Clear();
                queryBuilder.Append("GARRONOR_SEARCHQUERY_FORMAT_NOTVALID");
                return false;
            }
            // param_name must match a TEnum member, ignoring case; an unknown name is reported
            // through replacableParams.
            if (!Enum.TryParse<TEnum>((string)rule.param_name, true, out filtrationCriteria))
            {
                replacableParams.Add((string)rule.param_name);
                queryBuilder.Clear();
                queryBuilder.Append("GARRONOR_USERPARAM_NOTVALID");
                return false;
            }
            // The converted name becomes the column name unless the parameter's attribute supplies
            // DBColumnName.
            rule.param_name = DataUtil.RevertFromSnakeCase((string)rule.param_name);
            // Boxes the parsed value as Enum so the DataUtil attribute lookups can read its
            // metadata.
            searchParam = (Enum)Enum.Parse(typeof(TEnum), filtrationCriteria.ToString());
            paramInfoAttribute = DataUtil.ParamMetaInfo(searchParam);
            if (!IsParamValueValid(paramInfoAttribute, queryBuilder, rule, out paramValue, out dependantCondition, ref replacableParams)) 
            { 
                return false; 
            }
            hasValidOperator = Enum.TryParse((string)rule.@operator, out op);
            // AllowedOperators is treated as a flag set; op passes only if all of its bits are
            // inside that set.
            if (!(hasValidOperator && (DataUtil.AllowedOperators(searchParam) & op) == op)) 
            {
                replacableParams.Add((string)rule.@operator);
                queryBuilder.Clear();
                queryBuilder.Append("GARRONOR_OPERATOR_NOTVALID");
                return false;
            }
            // This opening parenthesis is closed by AddDependantCondition once the dependent
            // clause is appended.
            if (!string.IsNullOrEmpty(dependantCondition))
            {
                queryBuilder.Append("(");
            }
            if (paramInfoAttribute.HasMultipleOccurrences)
            {
                // Matches the value as a pipe-delimited token in the column named param_name plus
                // "details": value x with name Tags gives CHARINDEX('|x|', '|'+Tagsdetails+'|') >
                // 0. The operator is not used here, and the value is inlined even when dataCol was
                // supplied.
                queryBuilder.Append(string.Format("CHARINDEX('|{0}|', '|'+{1}+'|') > 0", rule.param_value.ToString().Replace("'", "''"), string.Format("{0}details", rule.param_name.ToString())));
                AddDependantCondition(queryBuilder, dependantCondition);
                return true;
            }
            else if (!string.IsNullOrEmpty(paramInfoAttribute.DBColumnName))
            {
                rule.param_name = paramInfoAttribute.DBColumnName;
            }
            if (dataCol != null)
            {
                // The placeholder is "@" + column + paramSeq, so column Status with paramSeq 3
                // produces "Status <operator> @Status3".
                queryBuilder.Append(string.Format("{0} {1} {2}", rule.param_name, DataUtil.Description(op), string.Format("@{0}{1}", (string)rule.param_name, paramSeq)));
                AddDependantCondition(queryBuilder, dependantCondition);
                // The dictionary key packs the placeholder and the SqlDbType as an int, separated
                // by '|'. Incrementing paramSeq keeps later keys distinct, so Add does not hit a
                // duplicate.
                dataCol.Add(string.Concat(string.Format("@{0}{1}", (string)rule.param_name, paramSeq), "|", (int)paramInfoAttribute.SqlDbType), paramValue);
                paramSeq++;
                return true;
            }
            // Without dataCol the value is written into the SQL text; single quotes in string
            // values are doubled.
            if (paramInfoAttribute.WrapBySingleQuotes) //for strings
            {
                PrepareParamQuery(queryBuilder, "{0} {1} '{2}'", rule, paramValue.ToString().Replace("'", "''"));
            }
            else //for others e.g. bit
            {
                PrepareParamQuery(queryBuilder, "{0} {1} {2}", rule, paramValue);
            }
            AddDependantCondition(queryBuilder, dependantCondition);
            return true;
        }

        private static void AddDependantCondition(StringBuilder queryBuilder, string dependantCondition)
        {
            // The dependent clause is ANDed inside the same parentheses that TryPrepareParamQuery
            // opened.
            if (!string.IsNullOrEmpty(dependantCondition))
            {
                queryBuilder.Append(string.Format(" AND {0}", dependantCondition));
                queryBuilder.Append(")");
            }
        }

        private static void PrepareParamQuery(StringBuilder queryBuilder, string format, dynamic rule, dynamic parsedParamValue)
        {
            // The operator is parsed again from the rule's raw string, which TryPrepareParamQuery
            // has already validated.
            queryBuilder.Append(string.Format(format, rule.param_name.ToString(), ELLERIXChat.Data.DataUtil.Description((Enum)(OperatorMappings)Enum.Parse(typeof(OperatorMappings), rule.@operator.ToString())), parsedParamValue.ToString()));
        }

        private static bool IsParamValueValid(ParamMetaInfoAttribute paramMetaInfo, StringBuilder queryBuilder, dynamic rule, out dynamic parsedParamValue, out string dependantCondition, ref List<string> replacableParams)
        {
            int maxLength;
            SearchParamDataType dataType = paramMetaInfo.DataType;
            string paramValue = (string)rule.param_value;

            // IsValid both checks and converts the raw string, and may also supply an extra
            // dependent condition.
            if (!paramMetaInfo.IsValid(paramValue, out parsedParamValue, out dependantCondition))
            {
                
                replacableParams.Add(paramValue);
                queryBuilder.Clear();
                queryBuilder.Append("GARRONOR_PARAM_VALUE_NOTVALID");
                return false;
            }
            maxLength = paramMetaInfo.MaxLength;
            // The length limit applies to the raw string; a MaxLength of 0 or less means no limit.
            if (maxLength > 0 && paramValue.Length > maxLength) //is paramvalue too long
            {
                replacableParams.Add(maxLength.ToString());
                queryBuilder.Clear();
                queryBuilder.Append("GARRONOR_USERPARAM_MAXLENGTH_EXCEEDED");
                return false;
            }
            if (dataType == SearchParamDataType.Bool)
            {
                // Bool values become 1 or 0, both for the inline literal and for the value stored
                // in dataCol.
                parsedParamValue = (bool)parsedParamValue ? 1 : 0; //convert to 1 or 0
            }
            return true;
        }
    }
}
