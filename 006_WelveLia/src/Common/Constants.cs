/*
 * Shared constants for the program: a database null marker, a file timeout, the system user name,
 * the supported UI cultures, default configuration values, and nested static classes that group
 * keys for settings, claims, headers, cache entries, cron schedules, background job ids, job
 * states and tokens. Nothing here has behavior. Other code reads these values by name.
 */
using System.Globalization;

namespace WelveLia.Common;

/// <summary>
/// Const fields are copied into calling code at compile time, so a changed value reaches another
/// assembly only after that assembly is rebuilt.
/// </summary>
public static class Constants
{
    /// <summary>
    /// Holds the four-character text null, not a null reference, so a check for null will not match
    /// it.
    /// </summary>
    public const string NULL_VALUE_FOR_DB = "null";
    public const int TIME_OUT_FOR_FILE = 3600;
    public const string SYSTEM_USER_NAME = "System";

    /// <summary>
    /// These are neutral cultures, with a language and no region. They are static readonly because
    /// CultureInfo objects cannot be const, and they are built once when the class is first used.
    /// </summary>
    public static readonly CultureInfo[] SUPPORTED_CULTURES = [
        new CultureInfo("en"),
        new CultureInfo("ru"),
        new CultureInfo("es"),
        new CultureInfo("pt")
    ];

    /// <summary>
    /// Fallback values keyed by configuration name; TokenKey is the only entry.
    /// </summary>
    public static readonly Dictionary<string, string> DEFAULT_VALUE_CONFIG = new()
    {
        { "TokenKey", "00000000-0000-0000-0000-000000000000" }
    };

    public static class AuthProviders
    {
        public const string ACTIVE_DIRECTORY_PROVIDER = "Active Directory";
        public const string OPEN_ID_PROVIDER = "OpenID";
    }

    public static class CacheKey
    {
        public const string SECURITY_RULE_ENABLED = "security_rules_enabled";
    }

    public static class ClaimKeys
    {
        public const string REPORT = "Report";
    }

    public static class Clients
    {
        /// <summary>
        /// nameof makes the value the text OpenId, so renaming this member also changes the string.
        /// </summary>
        public const string OpenId = nameof(OpenId);
    }

    public static class CronConstants
    {
        /// <summary>
        /// Cron fields are minute 0, hour 0, day 31, month 2, weekday any. The day and month pair
        /// names no real date.
        /// </summary>
        public const string NEVER = "0 0 31 2 *";
    }

    public static class DataSourceParameters
    {
        /// <summary>
        /// Parameter names are lowercase snake case, unlike the setting keys below.
        /// </summary>
        public const string IS_SHARED_PARAMETER_NAME = "is_shared";
        public const string FILE_NAME_PARAMETER_NAME = "file_name";
        public const string CULTURE_NAME_PARAMETER_NAME = "culture";
    }

    public static class HangfireStates
    {
        /// <summary>
        /// These must match the state names Hangfire reports exactly, since they are compared as
        /// text.
        /// </summary>
        public const string PROCESSING = "Processing";
        public const string SUCCEEDED = "Succeeded";
    }

    public static class HeaderKeys
    {
        /// <summary>
        /// This standard proxy header carries a comma-separated address list, whose leftmost entry
        /// is the client as reported by the proxies.
        /// </summary>
        public const string X_FORWARDED_FOR = "X-Forwarded-For";
    }

    public static class SecurityRuleConstants
    {
        /// <summary>
        /// This is a composite format string: string.Format(JOB_ID, 42) gives
        /// saving_accesses_by_rule_42, one job id per rule.
        /// </summary>
        public const string JOB_ID = "saving_accesses_by_rule_{0}";
    }

    /// <summary>
    /// Values keep their stored casing, which mixes PascalCase and camelCase. Several values differ
    /// from the constant name: NUMBERING_TYPE is Type, STORAGE_CAPACITY is Capacity, and
    /// DISABLE_CERTIFICATE_VALIDATION is disableSslValidation.
    /// </summary>
    public static class SettingKeys
    {
        public const string ENABLED = "Enabled";
        public const string SECURITY_LOGS_LIFETIME = "SecurityLogsLifetime";
        public const string MAP_AUDIT_LOGS_LIFETIME = "MapAuditLogsLifetime";
        public const string FAILED_ACCESS_ACTION = "FailedAccessAction";
        public const string TILE_LAYER_URL = "tileLayerUrl";
        public const string USE_SSL = "useSsl";
        public const string USE_TLS = "useTls";
        public const string DISABLE_CERTIFICATE_VALIDATION = "disableSslValidation";
        public const string LDAP_VERSION = "LdapVersion";
        public const string LDAP_AUTH_TYPE = "LdapAuthType";
        public const string IMPORT_GROUP = "ImportGroup";
        public const string PASSWORD_LIFETIME = "PasswordLifetime";
        public const string LDAP_CONTROLLER = "LdapController";
        public const string LDAP_PORT = "LdapPort";
        public const string BINDING_ID = "BindingID";
        public const string DOMAIN = "Domain";
        public const string BINDING_SECRET = "BindingSecret";
        public const string INACTIVITY_TIME = "InactivityTime";
        public const string TOKEN_LIFE_TIME = "TokenLifeTime";
        public const string ENABLED_REFRESH_TOKEN = "EnabledRefreshToken";
        public const string FAILED_ACCESS_COUNT = "FailedAccessCount";
        public const string BLOCKED_ON_SETTINGS = "BlockedOnSettings";
        public const string API_KEY = "apiKey";
        public const string DIR_ID_YANDEX = "dirIdYandex";
        public const string MODEL_YANDEX = "modelYandex";
        public const string GPT_TYPE = "GPTType";
        public const string MODEL = "model";
        public const string ENABLE_AD_LOGIN = "EnableAdLogin";
        public const string DISPLAY_SLIDER = "DisplaySlider";
        public const string FROM = "from";
        public const string FROM_NAME = "fromName";
        public const string SERVER = "server";
        public const string PORT = "port";
        public const string LOGIN = "login";
        public const string PASSWORD = "password";
        public const string LOAD_WINDOW_SIZE = "LoadWindowSize";
        public const string REQUIRED_LENGTH = "RequiredLength";
        public const string REQUIRE_NON_ALPHANUMERIC = "RequireNonAlphanumeric";
        public const string REQUIRE_LOWERCASE = "RequireLowercase";
        public const string REQUIRE_UPPERCASE = "RequireUppercase";
        public const string REQUIRE_DIGIT = "RequireDigit";
        public const string OLD_WIDTH = "oldWidth";
        public const string WIDTH = "width";
        public const string NUMBERING_TYPE = "Type";
        public const string STORAGE_CAPACITY = "Capacity";
        public const string LOG_STORAGE_PERIOD = "storagePeriod";
        public const string ANALYTIC_URL = "AnalyticUrl";
    }

    public static class TokenConstants
    {
        public const string REFRESH_TOKEN_COOKIE_NAME = "RefreshToken";
        /// <summary>
        /// This is a plain int, and its type carries no unit; at 30 it is twice
        /// DEFAULT_INACTIVITY_TIME_MIN.
        /// </summary>
        public const int DEFAULT_TOKEN_LIFETIME_MIN = 30;
        public const int DEFAULT_INACTIVITY_TIME_MIN = 15;
    }
}
