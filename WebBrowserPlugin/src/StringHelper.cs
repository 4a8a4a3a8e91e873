using System.Text.RegularExpressions;

namespace WebBrowser
{
    static class StringHelper
    {
        /// <summary>
        /// Whether the whole text matches the pattern, ignoring case, where '*' stands for any run
        /// of characters and '?' for one; a null text matches nothing.
        /// </summary>
        public static bool SimpleMatch(string text, string pattern)
        {
            if (text == null || pattern == null)
                return false;
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
