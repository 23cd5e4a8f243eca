using WelveLia.DTOs.Core.Identity.UserConnector;

namespace WelveLia.SerializationTypes;

/// <summary>
/// A directory group. A record, so the same group read through several users compares equal and
/// Distinct() keeps it once.
/// </summary>
public record ActiveDirectoryGroupData : IActiveDirectoryData
{
    public string Name { get; set; }
    public string Sid { get; set; }
    public string ParentGroupName { get; set; }
    public string DistinguishedName { get; set; }
}

/// <summary>A directory user with its direct group, the group path above it and its group names.</summary>
public class ActiveDirectoryUserData : IActiveDirectoryData
{
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Email { get; set; }
    public string Sid { get; set; }
    public string ParentGroupName { get; set; }
    public string GroupHierarchy { get; set; }
    public string DistinguishedName { get; set; }
    public string SAmAccountName { get; set; }
    public List<string> Groups { get; set; }
}

/// <summary>The groups and users read through one connector.</summary>
public class ActiveDirectoryImportData
{
    public List<ActiveDirectoryGroupData> ActiveDirectoryImportedGroups { get; set; } = [];
    public List<ActiveDirectoryUserData> ActiveDirectoryImportedUsers { get; set; } = [];
}

/// <summary>What each connector read: <see cref="ImportData"/>[i] came through <see cref="Connectors"/>[i].</summary>
public class CollectionActiveDirectoryImportData
{
    public List<ActiveDirectoryImportData> ImportData { get; set; } = [];
    public List<LdapUserConnectorDTO> Connectors { get; set; } = [];

    /// <summary>True when no connector read a user or a group.</summary>
    public bool IsEmpty() => ImportData.All(d =>
        (d.ActiveDirectoryImportedUsers?.Count ?? 0) == 0 && (d.ActiveDirectoryImportedGroups?.Count ?? 0) == 0);
}

/// <summary>Counts of an import run and the errors by user name.</summary>
public class ActiveDirectoryImportResultData
{
    public int TotalImportedUsersCount { get; set; }
    public int SuccessfullyImportedUsersCount { get; set; }
    public int SuccessfullyModifiedUsersCount { get; set; }
    public Dictionary<string, string> UserImportErrors { get; set; } = new();
}
