/*
 * Holds custom .NET date and time format strings in ISO 8601 shapes, with and without a UTC
 * offset.
 */
namespace WelveLia.Common
{
    public static class FormatConstants
    {
        /// <summary>
        /// There is no fractional-seconds part, so sub-second precision is dropped when a value is
        /// formatted with this string.
        /// </summary>
        public const string ISO_DATETIME_FORMAT = "yyyy-MM-ddTHH:mm:ss"; //ISO 8601
        /// <summary>
        /// The zzz specifier writes the offset with a sign, hours and minutes, for example +03:00.
        /// </summary>
        public const string ISO_DATETIMEZONE_FORMAT = "yyyy-MM-ddTHH:mm:sszzz"; //ISO 8601
        public const string ISO_DATE_FORMAT = "yyyy-MM-dd"; //ISO 8601

        public const string ISO_TIME_FORMAT = "HH:mm:ss"; //ISO 8601
    }
}
