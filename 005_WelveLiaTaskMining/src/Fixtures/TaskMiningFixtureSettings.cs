namespace WelveLia.TaskMining.Fixtures;

/// <summary>
/// In-app fixture seed config. Bound from the top-level
/// <c>TaskMiningFixtureSettings</c> section (NOT nested under TaskMiningProcessingSettings).
/// </summary>
public class TaskMiningFixtureSettings
{
    /// <summary>Master switch for seeding fixture data from a frozen bundle.</summary>
    public bool Enabled { get; set; }

    /// <summary>Directory holding the frozen bundles.</summary>
    public string BundleDirectory { get; set; }
}
