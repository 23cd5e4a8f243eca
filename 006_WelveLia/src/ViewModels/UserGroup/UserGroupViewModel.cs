using WelveLia.Domain.Common.Enums;

namespace WelveLia.ViewModels.UserGroup;

/// <summary>A user group as the client edits it: name, description and where it comes from.</summary>
public class UserGroupViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
    public string? ActiveDirectorySid { get; set; }
    /// <summary>Names of the group's connectors, by name.</summary>
    public List<string>? Connectors { get; set; }
    public ConnectorType ConnectorType { get; set; }
}

/// <summary>A row of the user group list.</summary>
public class UserGroupWithIdViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string? Description { get; set; }
}
