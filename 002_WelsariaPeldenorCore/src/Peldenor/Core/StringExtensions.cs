using System;
using System.Linq;
using System.IO;
using Peldenor.Core.Runtime.Serialization;

namespace Peldenor.Core
{
    public static class StringExtensions
    {
        /// <summary>
        /// Replaces all occurances of old values with the new one in the string.
        /// </summary>
        /// <param name="str">The string to process.</param>
        /// <param name="newValue">The new value.</param>
        /// <param name="comparison">The string comparison to use.</param>
        /// <param name="oldValues">Old values to replace with the new one.</param>
        /// <returns>String with the old values replaced with the new one.</returns>
        public static string ReplaceAll(this string str, string newValue, StringComparison comparison, params string[] oldValues)
        {
            int index;
            string replacement = newValue ?? string.Empty;
            foreach (string ss in oldValues)
            {
                int start = 0;
                // The search resumes after the inserted text, so a replacement that contains the
                // old value is not replaced again. An empty old value would loop forever.
                while ((index = str.IndexOf(ss, start, comparison)) != -1)
                {
                    str = str.Substring(0, index) + replacement + str.Substring(index + ss.Length);
                    // Each old value is applied to the result of the ones before it, so the order
                    // of oldValues matters.
                    start = index + replacement.Length;
                }
            }
            return str;
        }

        /// <summary>
        /// Replaces special SQL chars that require special handling when used in a SQL
        /// statement.
        /// </summary>
        /// <param name="str">The string to process.</param>
        /// <returns>String with SQl chars replaced.</returns>
        public static string ReplaceSpecialSqlChars(this string str)
        {
            // Doubling quotes only escapes text placed inside single-quoted SQL literals.
            return str.Replace("'", "''");
        }

        /// <summary>
        /// Truncates the string to the specified maximum length adding ellipsis
        /// at the end of the truncated string if it needs to be truncated.
        /// </summary>
        /// <param name="str">The string to process.</param>
        /// <param name="maxLength">Maximum length of the resultent string.</param>
        /// <returns>Truncated string or original string if the length of the original string is less than or 
        /// equal the maximum length.</returns>
        public static string Truncate(this string str, int maxLength)
        {
            // The result is at most maxLength characters long. For example, "abcdef" with 4 gives
            // "a...". A maxLength below 3 cuts the string without an ellipsis.
            return str.Length <= maxLength ? str : maxLength < 3 ? str.Substring(0, maxLength) : str.Substring(0, maxLength - 3) + "...";
        }
       
        public static string ReplaceInvalidFileNameChars(this string str)
        {
            return str.ReplaceInvalidFileNameChars(null);
        }

        public static string ReplaceInvalidFileNameChars(this string str, string spaceReplacement)
        {
            foreach (char ic in Path.GetInvalidFileNameChars())
            {
                // Invalid characters are replaced before spaces, so a space replacement containing
                // them is kept as is.
                str = str.Replace(ic, '_');
            }
            if (spaceReplacement != null)
            {
                str = str.Replace(" ", spaceReplacement);
            }
            return str;
        }

        public static bool ContainsAny(this string str, params string[] substrings)
        {
            // Matches ignore case. An empty substring always matches.
            return substrings.Any(ss => str.IndexOf(ss, StringComparison.InvariantCultureIgnoreCase) != -1);
        }

        public static bool ContainsAny(this string str, StringComparison comparison, params string[] substrings)
        {
            return substrings.Any(ss => str.IndexOf(ss, comparison) != -1);
        }

        /// <summary>
        /// Deserializes an object from the provided XML.
        /// </summary>
        /// <typeparam name="T">Type of the object to deserialize.</typeparam>
        /// <param name="str">The XML representing the object to deserialize.</param>
        /// <returns>Deserialized object.</returns>
        public static T XmlDeserialize<T>(this string str)
        {
            return XmlObjectSerializer.Default.DeserializeFromString<T>(str);
        }
    }
}
