using WelveLia.Domain.Core.Identity.Enitities;

namespace WelveLia.Domain.ProcessModeling.Entities.Migration;

/// <summary>
/// Canonical names for migration runs. Use these constants to keep call-sites and
/// orchestration code readable and to avoid typos when looking up existing runs.
/// </summary>
public static class MigrationRunNames
{
    /// <summary>
    /// The string is the key for looking up existing runs. Renaming it stops matching earlier runs.
    /// </summary>
    public const string ProductLinkEdgesBuild = "ProductLinkEdges_Build";
}

public enum MigrationRunStatus
{
    Running,
    Paused,
    Completed,
    CompletedWithErrors,
    Cancelled,
    Failed,
}
