namespace WelveLia.Domain.ProcessModeling.Enums;

/// <summary>
/// Numbering starts at 1, so 0 matches neither template.
/// </summary>
public enum OrgStructureTemplate
{
    SimplePattern = 1,
    FlexiblePattern = 2
}
