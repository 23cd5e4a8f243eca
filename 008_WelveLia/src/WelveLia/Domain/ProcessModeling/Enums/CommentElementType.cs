namespace WelveLia.Domain.ProcessModeling.Enums;

/// <summary>
/// Identifies whether a comment is anchored to a node or a connector.
/// </summary>
public enum CommentElementType
{
    /// <summary>
    /// Numbering starts at 1, so 0 is neither node nor connector.
    /// </summary>
    Node = 1,
    Connector = 2
}
