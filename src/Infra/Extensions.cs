/*
 * Adds extension helpers for lenient string parsing, null-tolerant dictionary reads, JSON
 * serialization and enum display names. The parsing helpers return defaults instead of throwing,
 * so callers cannot tell a missing value from an invalid one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using Newtonsoft.Json;

namespace ELLERIXChat.Classes
{
    public static class StringExtensions
    {
        public static int GetInt(this string value)
        {
            int result;
            // Null, empty, non-numeric or out-of-range text all give 0, so "0" and "abc" are
            // indistinguishable.
            return int.TryParse(value, out result) ? result : 0;
        }

        public static long GetLong(this string value)
        {
            long result;
            return long.TryParse(value, out result) ? result : 0;
        }

        public static bool IsNumeric(this string value)
        {
            long result;
            // Uses the long range, so "-5" is numeric but "1.5" and values beyond long are not.
            return long.TryParse(value, out result);
        }

        public static bool GetBoolean(this string value)
        {
            // Only "1" or "true" in any case count; null, "yes" and "0" are false.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class DictionaryExtensions
    {
        public static string GetValue(this Dictionary<string, string> dictionary, string key)
        {
            string value;
            // Gives an empty string for a null dictionary, null key, missing key or stored null.
            return dictionary != null && key != null && dictionary.TryGetValue(key, out value) && value != null ? value : string.Empty;
        }

        public static void EditKeyValue(this Dictionary<string, string> dictionary, string key, string value)
        {
            // Adds the key or overwrites its existing value.
            dictionary[key] = value;
        }
    }

    public static class SerializationExtensions
    {
        public static string JsonSerialize(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static string DataContractJsonSerialize(this object value)
        {
            try
            {
                using (var stream = new MemoryStream())
                {
                    new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
                    return Encoding.UTF8.GetString(stream.ToArray());
                }
            }
            catch
            {
                // Any serializer failure falls back to the object's text; a null value lands here
                // too and gives an empty string.
                return Convert.ToString(value);
            }
        }

        public static string GetDisplayName(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DisplayAttribute display = field == null ? null : field.GetCustomAttribute<DisplayAttribute>();
            // Uses the Display attribute's name when present; a value with no matching field, such
            // as a combined flag, falls back to the enum text.
            return display != null ? display.GetName() : value.ToString();
        }
    }
}
