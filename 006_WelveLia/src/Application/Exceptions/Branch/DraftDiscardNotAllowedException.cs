namespace WelveLia.Application.Exceptions.Branch;

/// <summary>
/// Exception thrown when attempting to discard a draft branch that is not allowed to be discarded
/// </summary>
public class DraftDiscardNotAllowedException : BusinessException
{
    public DraftDiscardNotAllowedException(string message) : base(message) { }

    /// <summary>
    /// For discarding the sole draft of a map with nothing published. Map deletion is the
    /// alternative.
    /// </summary>
    public static DraftDiscardNotAllowedException OnlyDraftWithoutPublishedVersions()
    {
        return new DraftDiscardNotAllowedException(
            "Cannot discard the only draft branch when there are no published versions. Use map deletion instead.");
    }

    /// <summary>
    /// For a draft that is not the newest. Only the most recent draft branch may be discarded.
    /// </summary>
    public static DraftDiscardNotAllowedException NotLatestDraftBranch()
    {
        return new DraftDiscardNotAllowedException(
            "Cannot discard a non-latest draft branch. Only the most recent draft branch can be discarded.");
    }
}
