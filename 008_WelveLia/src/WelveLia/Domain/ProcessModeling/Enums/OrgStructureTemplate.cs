namespace WelveLia.Domain.ProcessModeling.Enums;

/// <summary>
/// Numbering starts at 1, so 0 matches neither template.
/// </summary>
public enum OrgStructureTemplate
{
    SimplePattern = 1,
    FlexiblePattern = 2,
    // The simple pattern's fixed chain of foreign keys.
    Structure = SimplePattern,
    // The flexible pattern's composite keys (PositionId, OrgStructId).
    Function = FlexiblePattern
}
