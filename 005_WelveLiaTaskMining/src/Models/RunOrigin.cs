namespace WelveLia.TaskMining.Models;

/// <summary>
/// How a Task Mining pipeline run was triggered.
/// </summary>
public enum RunOrigin
{
    /// <summary>Resolve from assumption version history (unset defaults).</summary>
    Default = 0,

    /// <summary>User clicked Run.</summary>
    Manual = 1,

    /// <summary>User clicked Apply.</summary>
    Apply = 2,

    /// <summary>Deterministic fixture run.</summary>
    Fixture = 3,
}
