// Stand-in for Chilkat.StringBuilder (the Chilkat .NET library is not served here): only the members
// that DDCDropBox calls.
using System;

namespace Chilkat
{
    public class StringBuilder
    {
        private readonly System.Text.StringBuilder text = new System.Text.StringBuilder();

        public bool Append(string value)
        {
            text.Append(value);
            return true;
        }

        public string GetAsString()
        {
            return text.ToString();
        }

        public bool Contains(string str, bool caseSensitive)
        {
            return text.ToString().IndexOf(str, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Finds searchAfter, then beginMark after it (an empty beginMark starts right there), and
        /// returns the text up to the next endMark; null when one of them is missing.
        /// </summary>
        public string GetAfterBetween(string searchAfter, string beginMark, string endMark)
        {
            string value = text.ToString();
            int after = value.IndexOf(searchAfter, StringComparison.Ordinal);
            if (after < 0)
            {
                return null;
            }
            int begin = value.IndexOf(beginMark, after + searchAfter.Length, StringComparison.Ordinal);
            if (begin < 0)
            {
                return null;
            }
            begin += beginMark.Length;
            int end = value.IndexOf(endMark, begin, StringComparison.Ordinal);
            return end < 0 ? null : value.Substring(begin, end - begin);
        }
    }
}
