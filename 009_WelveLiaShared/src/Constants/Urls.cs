/*
 * Builds a process-map URL from the origin, map id and version, appending the status enum name
 * only when status is given.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Shared.Constants;

public static class Urls
{
    public static string ToMapProcess(string hostOrigin, Guid id, int version, ApprovalState? status = null)
    {
        return status is null
            ? $"{hostOrigin}/process-map?mapId={id}&version={version}"
            : $"{hostOrigin}/process-map?mapId={id}&version={version}&status={status}";
    }
}
