/*
 * String helpers for culture-specific formatting, null-tolerant case-insensitive comparison, and
 * trimming of repeated characters. Others clamp substrings, normalize phone numbers, parse dates
 * and check whether a URL is reachable. The comparison methods treat null as a value: two nulls
 * are equal, and null against a non-null string is false. Several helpers hand back null or the
 * input unchanged on null input instead of throwing, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Calmezo.Connector
{
    public static class StringExtensions
    {
        public static string ToCurrentUIFormat(this string format, params object[] args)
        {
            // Formats with the current UI culture, so numbers and dates follow the user's display
            // language, while ToInvariantFormat gives culture-independent output.
            return string.Format(CultureInfo.CurrentUICulture, format, args);
        }

        public static string ToInvariantFormat(this string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static string[] SplitIntoWords(this string self)
        {
            if (Check.IsNull(self)) { return new string[] { }; }
            // Splits on whitespace and control separators plus period, comma, hyphen and colon,
            // and drops empty pieces; "a, b-c" gives ["a", "b", "c"], and null gives an empty
            // array.
            return self.Split(new[] 
            { 
                 ' ', 
                 '\a',
                 '\t', 
                 '\n', 
                 '\r', 
                 '\f', 
                 '\v',
                 '.',
                 ',',
                 '-',
                 ':', 
            }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static bool InvariantlyStartsWith(this string self, string other)
        {
            var selfIsNull = self.IsNull();
            var otherIsNull = other.IsNull();
            if (selfIsNull && otherIsNull) { return true; }
            if (selfIsNull != otherIsNull) { return false; }
            // Uses InvariantCultureIgnoreCase, so "ABC" starts with "ab"; the EndsWith and Equals
            // variants below follow the same null rules.
            return self.StartsWith(other, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool InvariantlyEndsWith(this string self, string other)
        {
            var selfIsNull = self.IsNull();
            var otherIsNull = other.IsNull();
            if (selfIsNull && otherIsNull) { return true; }
            if (selfIsNull != otherIsNull) { return false; }
            return self.EndsWith(other, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool InvariantlyEquals(this string self, string other)
        {
            var selfIsNull = self.IsNull();
            var otherIsNull = other.IsNull();
            if (selfIsNull && otherIsNull) { return true; }
            if (selfIsNull != otherIsNull) { return false; }
            return string.Compare(self, other, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        public static bool InvariantlyContains(this string self, string other)
        {
            // Unlike the other Invariantly methods, null or empty on either side returns false
            // here, so even "" does not contain "".
            if (self.IsEmpty()) { return false; }
            if (other.IsEmpty()) { return false; }
            var index = self.IndexOf(other, StringComparison.InvariantCultureIgnoreCase);
            return index >= 0;
        }

        public static string RemoveDiacritics(this string self)
        {
            if(self.IsEmpty()) { return self; }
            // FormD splits accented letters into a base letter followed by combining marks, and
            // the loop drops those marks, so "é" becomes "e"; the result is not recomposed.
            var normalizedString = self.Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder();

            foreach (var c in normalizedString)
            {
                var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicodeCategory == UnicodeCategory.NonSpacingMark) { continue; }
                stringBuilder.Append(c);
            }

            return stringBuilder.ToString();
        }

        public static string RemoveLeadingChars(this string source, char leadingChar)
        {
            if(source.IsEmpty()) { return source; }
            int i = 0;
            for (; i < source.Length; i++)
            {
                // Returns from the first character that differs, so "00120" with '0' gives "120".
                // When every character matches, i reaches Length and "000" gives "".
                if (source[i] != leadingChar)
                {
                    return source.Substring(i);
                }
            }
            return source.Substring(i);
        }

        public static string RemoveTrailingChars(this string source, char trailingChar)
        {
            if(source.IsEmpty()) { return source; }
            int i = source.Length - 1;
            for (; i >= 0; i--)
            {
                // Scans from the end, so "12000" with '0' gives "12". When every character
                // matches, i ends at -1 and Substring(0, 0) returns "".
                if (source[i] != trailingChar)
                {
                    return source.Substring(0, i + 1);
                }
            }
            return source.Substring(0, i + 1);
        }

        public static string RemoveLeadingAndTrailingChars(this string self, char leadingAndTrailingChar)
        {
            // Both passes return null and "" unchanged.
            return self.RemoveLeadingChars(leadingAndTrailingChar)
                       .RemoveTrailingChars(leadingAndTrailingChar);
        }

        public static string Trimmed(this string self)
        {
            if(Check.IsNull(self)) { return null; }
            return self.Trim();
        }

        public static bool IsEmptyOrWhitespace(this string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }

        public static bool IsEmpty(this string str)
        {
            return string.IsNullOrEmpty(str);
        }

        /// <summary>
        /// Whitespace-only input counts as empty here, and the fallback runs only when needed; the
        /// string overload further down treats only null or "" as empty.
        /// </summary>
        public static string OrIfEmpty(this string str, Func<string> otherwise)
        {
            if (str.IsEmptyOrWhitespace())
            {
                return otherwise();
            }

            return str;
        }

        /// <summary>
        /// Returns null rather than a blank string when both inputs are null, empty or whitespace.
        /// </summary>
        public static string FirstNonEmpty(this string str, string otherwise)
        {
            if (!str.IsEmptyOrWhitespace())
            {
                return str;
            }

            if (!otherwise.IsEmptyOrWhitespace())
            {
                return otherwise;
            }

            return null;
        }

        public static int? ToInt(this string str)
        {
            int i;
            // int.TryParse with default styles accepts surrounding whitespace and a leading sign.
            // Decimals, thousands separators and out-of-range values give null.
            return int.TryParse(str, out i) ? i : (int?)null;
        }

        public static string Join(this IEnumerable<string> array, string separator)
        {
            return string.Join(separator, array);
        }

        public static string SafeSubstring(this string s, int length)
        {
            return s.SafeSubstring(0, length);
        }

        /// <summary>
        /// when not enough chars, returns as much as possible
        /// </summary>
        public static string SafeSubstring(this string s, int start, int length)
        {
            // Clamps both start and length to the string, so "abc" with start 1 and length 10
            // gives "bc", start 5 gives "" instead of throwing, and a null string returns null.
            return s.IfDefined(v => v.Substring(Math.Min(v.Length, start), Math.Min(v.Length - Math.Min(start, v.Length), length)));
        }

        /// <summary>
        /// Matches any single character that is not a digit and is shared across calls.
        /// </summary>
        private static readonly Regex NonDigitRegex = new Regex(@"[^\d]");

        /// <summary>
        /// From 0044... to +44... 
        /// Also removes any other non-digit chars
        /// </summary>
        public static string NormalizeTelephone(this string telephone)
        {
            return telephone.IfDefined(number =>
            {
                var normalizedNumber = NonDigitRegex.Replace(number, ""); // replaces any non-digit char such as +
                // The prefix test runs on the raw input, so "0044 20" reduces to the digits 004420
                // and then to "+4420", while "+44 20" becomes "+4420" directly.
                var containsInternationalNumberPrefix = number.StartsWith("00");
                return "+" +
                       containsInternationalNumberPrefix.Match(t => normalizedNumber.SafeSubstring(2, normalizedNumber.Length - 2),
                                                               f => normalizedNumber);
            });
        }

        public static string OrIfEmpty(this string str, string otherwise)
        {
            // Only null or "" triggers the fallback; a whitespace-only string is returned as it
            // is.
            return str.IsEmpty().Match(t => otherwise, f => str);
        }

        public static T ToEnum<T>(this string value)
        {
            // Enum.Parse is case-sensitive here and throws when the text is neither a member name
            // nor a number.
            return (T)System.Enum.Parse(typeof(T), value);
        }

        public static DateTime FromIso8601String(this string value)
        {
            value = value.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
            // A value with no '+', no trailing Z and no "-hh" or "-hh:mm" offset after the T gets
            // a Z appended, so input without a zone is read as UTC rather than local time.
            if (value.LastIndexOf('+') == -1 && !value.EndsWith("Z") && !Regex.IsMatch(value, @"T.*-\d{2}(:?\d{2})?$"))
            {
                value += "Z";
            }
            // ToUniversalTime turns the parsed value into one with Kind Utc.
            return DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
        }

        public static DateTime? ToDateTime(this string dateTimeString, string format)
        {
            DateTime result;
            // Needs an exact match with the format under the invariant culture; any mismatch
            // returns null rather than throwing.
            if (DateTime.TryParseExact(dateTimeString, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
            {
                return result;
            }

            return null;
        }

        public static bool Ping(this string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // Sends a HEAD request with a 3-second timeout that does not follow redirects. The
                // result is true only when a response arrives without an exception; any exception,
                // such as a bad URL or a timeout, gives false.
                request.Timeout = 3000;
                request.AllowAutoRedirect = false;
                request.Method = "HEAD";
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
