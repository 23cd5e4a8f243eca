namespace WelveLia.Domain.ProcessModeling.Enums;

/// <summary>
/// Distinguishes comments on the map itself from comments in the approval discussion.
/// </summary>
public enum CommentSection
{
    /// <summary>
    /// Comments directly on the map element.
    /// </summary>
    MapComments = 0,

    /// <summary>
    /// Comments in the approval discussion.
    /// </summary>
    ApprovalComments = 1,

    // Names the comment configuration and metrics use.
    Info = MapComments,
    Agreement = ApprovalComments
}
