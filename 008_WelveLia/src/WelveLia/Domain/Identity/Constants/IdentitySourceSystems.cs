namespace WelveLia.Domain.Identity.Constants;

/// <summary>
/// Canonical identifiers for employee identity source systems used as memory identities.
/// Each constant names a specific source system (e.g. Evvivio, LDAP) and, when applicable,
/// a concrete connector instance (e.g. evvivio-A, ldap-X).
/// </summary>
public static class IdentitySourceSystems
{
    /// <summary>
    /// Identifiers are lowercase. ActiveDirectory's value is "ad", not its member name.
    /// </summary>
    public const string Evvivio = "evvivio";
    public const string ActiveDirectory = "ad";
    public const string Jira = "jira";
    public const string Gitlab = "gitlab";
    public const string TaskRecorder = "taskrecorder";

    /// <summary>
    /// Prefix for source systems that arrive through a specific concrete connector
    /// (e.g. "ingestion:ing-2026q3-batch-7").
    /// Usage: $"{IngestionPrefix}{connectorName}".
    /// </summary>
    public const string IngestionPrefix = "ingestion:";
}
