/*
 * String and DateTime extension helpers for culture detection and ISO-style formatting. The three
 * detection methods walk Common.Constants.SUPPORTED_CULTURES in order and report the first culture
 * under which the string parses. The order of that list therefore decides the answer for ambiguous
 * input, such as a number containing both a comma and a dot. The formatting methods write fixed
 * custom patterns.
 */
using System.Globalization;
using System.Text.Json;

namespace WelveLia.Helpers
{
    internal static class GlobalizationHelper
    {
        /// <summary>
        /// Returns false with a null culture when no supported culture parses the string; the
        /// parsed value itself is discarded.
        /// </summary>
        public static bool TryGetDateTimeCultureInfo(this string dateTime, out CultureInfo result)
        {
            foreach (var culture in WelveLia.Common.Constants.SUPPORTED_CULTURES)
            {
                if (DateTime.TryParse(dateTime, culture, DateTimeStyles.None, out _))
                {
                    result = culture;
                    return true;
                }
            }
            result = null;
            return false;
        }

        /// <summary>
        /// Unlike the Try methods, this one throws FormatException both for null or empty input and
        /// when no culture parses the string. NumberStyles.Any allows thousands separators,
        /// currency symbols and exponents, so loosely formatted strings can still match.
        /// </summary>
        public static CultureInfo GetDoubleCultureInfo(this string d)
        {
            if (string.IsNullOrEmpty(d))
            {
                throw new FormatException("d string is empty");
            }
            foreach (var culture in WelveLia.Common.Constants.SUPPORTED_CULTURES)
            {
                if (double.TryParse(d, NumberStyles.Any, culture, out _))
                {
                    return culture;
                }
            }
            throw new FormatException($"Invalid Double format: {d}");
        }

        public static bool TryGetDecimalCultureInfo(this string d, out CultureInfo result)
        {
            foreach (var culture in WelveLia.Common.Constants.SUPPORTED_CULTURES)
            {
                if (decimal.TryParse(d, NumberStyles.Any, culture, out _))
                {
                    result = culture;
                    return true;
                }
            }
            result = null;
            return false;
        }


        public static string ToISODateTime(this DateTime dateTime)
        {
            // Unspecified values get no offset suffix; Utc and Local values get the zzz offset
            // appended.
            if (dateTime.Kind == DateTimeKind.Unspecified)
            {
                return dateTime.ToString("yyyy-MM-ddTHH:mm:ss");
            }
            else
            {
                return dateTime.ToString("yyyy-MM-ddTHH:mm:sszzz");
            }
        }

        public static string ToISODate(this DateTime dateTime)
        {
            var isoDate = dateTime.ToString("yyyy-MM-dd");
            return isoDate;
        }

        public static string ToISOTime(this DateTime dateTime)
        {
            var isoTime = dateTime.ToString("HH:mm:ss");
            return isoTime;
        }
        /// <summary>
        /// Only relabels Kind as Utc without shifting the clock value: a Local 10:00 stays 10:00
        /// but is then treated as UTC.
        /// </summary>
        public static DateTime SpecifyUtcKind(this DateTime dateTime)
        {
            return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
        }
    }
}
