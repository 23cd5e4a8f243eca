namespace WelveLia.Application.DTOs.DataSets;

/// <summary>
/// Initializers must set all inherited required members as well as OrgStructPath.
/// </summary>
public class DataSetRelatedOrgStructDto : DataSetRecordDependencyDto
{
    /// <summary>
    /// Path of selected org struct <br/>
    /// <i>Example: Position/Group/Org</i>
    /// </summary>
    public required string OrgStructPath { get; set; }

    /// <summary>
    /// Leaf name of selected org struct
    /// </summary>
    public string? OrgStructLeafName { get; set; }
}
