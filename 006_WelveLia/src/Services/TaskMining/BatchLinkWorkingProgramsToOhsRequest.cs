namespace WelveLia.Services.TaskMining;

/// <summary>
/// Programs to link and the OHS departments that replace their current department links.
/// </summary>
public class BatchLinkWorkingProgramsToOhsRequest
{
    public List<int> ProgramIds { get; set; } = new();
    public List<OhsDepartmentItem> Departments { get; set; } = new();

    public record OhsDepartmentItem(string Id, string? Name);
}
