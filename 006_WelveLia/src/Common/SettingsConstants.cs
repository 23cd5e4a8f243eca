/*
 * Setting key names, including the mail keys, lowercase boolean strings and an email resend delay
 * in minutes.
 */
namespace WelveLia.Common
{
    public class SettingsConstants
    {
        public const string PASSWORD_SETTING_KEY = "password";
        public const int EMAIL_RESEND_DELAY_MINUTES = 5;
        /// <summary>
        /// Lowercase literals, unlike bool.ToString(), which gives "True" and "False". Comparing
        /// against these constants requires lowercase text or a case-insensitive comparison.
        /// </summary>
        public const string BOOL_TRUE  = "true";
        public const string BOOL_FALSE  = "false";
        public static class Mail
        {
            public const string Server = "server";

            public const string Port = "port"; // 465, 587, 2525, generally 25 for internal relay

            public const string From = "from"; // System's FROM

            public const string FromName = "fromName"; // System's showing name

            public const string UseSsl = "useSsl";

            public const string UseTls = "useTls";

            public const string UseAnonymousAuth = "useAnonymousAuth";
        }
    }
}
