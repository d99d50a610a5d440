/*
 * Extension helpers that fold a condition or a null check into one call, plus the mapping from a
 * ListStyleType name to its CSS keyword.
 */
using System.Text.RegularExpressions;

namespace BraroRen.TypograFix.Common
{
    public static class Extensions
    {
        public static string ReplaceIf(this string text, string oldValue, string newValue, bool condition)
        {
            // When condition is false, the same string comes back unchanged.
            return condition ? text.Replace(oldValue, newValue) : text;
        }

        public static bool IsNeitherNullNorEmpty(this string text)
        {
            return !string.IsNullOrEmpty(text);
        }

        public static string ToStringUnlessNull(this object value)
        {
            // Null gives an empty string instead of throwing.
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// the CSS keyword for a list style, e.g. LowerRoman gives "lower-roman"
        /// </summary>
        public static string ToLowercaseCSS(this ListStyleType style)
        {
            // The lookbehind skips the first letter, so only later capitals get a hyphen:
            // UpperAlpha becomes Upper-Alpha and then upper-alpha, and Default gives default.
            return Regex.Replace(style.ToString(), "(?<=.)([A-Z])", "-$1").ToLowerInvariant();
        }
    }
}
