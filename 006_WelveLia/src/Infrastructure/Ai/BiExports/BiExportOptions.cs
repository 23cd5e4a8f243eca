namespace WelveLia.Infrastructure.Ai.BiExports;

/// <summary>The "BiExport" configuration section.</summary>
public sealed class BiExportOptions
{
    /// <summary>How long a publish waits for the table lock (SET LOCAL lock_timeout).</summary>
    public int PublishLockTimeoutSeconds { get; set; } = 30;
}
