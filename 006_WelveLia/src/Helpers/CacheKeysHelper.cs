/*
 * Builds cache keys for a ClickHouse health status and for each recorder's last-seen times on two
 * event streams, and reads the recorder id back out of such keys.
 */
namespace WelveLia.Helpers;

public static class CacheKeysHelper
{
    public const string ClickhouseHealthStatusKey = "clickhouse:health:status";

    public const string LastDarkActivityKeyPostfix = "user_events:last_seen";
    public const string LastTickActivityKeyPostfix = "activity_events:last_seen";

    public static string LastActivityTickRecorderKey(int recorderId) => $"recorder:{recorderId}:activity_events:last_seen";
    public static string LastActivityDarkRecorderKey(int recorderId) => $"recorder:{recorderId}:user_events:last_seen";

    /// <summary>
    /// Splits on ':' and parses the second segment. Example: "recorder:42:user_events:last_seen"
    /// gives ["recorder","42","user_events","last_seen"] and returns 42; "x:recorder:5" fails
    /// because "recorder" is not a number.
    /// </summary>
    public static int? ParseRecorderIdFromCacheKey(string recorderCacheKey)
    {
        if (recorderCacheKey.Contains("recorder:") ||
            recorderCacheKey.EndsWith(LastTickActivityKeyPostfix) && recorderCacheKey.EndsWith(LastDarkActivityKeyPostfix))
        {
            var split = recorderCacheKey.Split(':');
            if (split.Length > 2 && int.TryParse(split[1], out var recorderId))
            {
                return recorderId;
            }
        }
        return null;
    }
}
