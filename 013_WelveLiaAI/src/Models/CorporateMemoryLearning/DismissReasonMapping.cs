namespace WelveLia.AI.Models.CorporateMemoryLearning;

/// <summary>
/// Single source of truth for the DismissReason → FeedbackType translation. Used by
/// InsightFeedbackService both at write time (POST /feedback) and when syncing the legacy
/// Annotation shim. Inlining the mapping at each call site is forbidden — drift between
/// paths would silently mis-label dismissals.
/// </summary>
public static class DismissReasonMapping
{
    /// <summary>
    /// NotInteresting and OutOfScope both map to NotRelevant, so the original reason cannot be
    /// recovered from FeedbackType. Any value without an arm, such as a new enum member or a cast
    /// integer, throws.
    /// </summary>
    public static FeedbackType ToFeedbackType(DismissReason reason) => reason switch
    {
        DismissReason.NotInteresting => FeedbackType.NotRelevant,
        DismissReason.AlreadyFixed => FeedbackType.Useful,
        DismissReason.FalsePositive => FeedbackType.Incorrect,
        DismissReason.OutOfScope => FeedbackType.NotRelevant,
        DismissReason.NotActionable => FeedbackType.AlreadyKnown,
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, "Неизвестная причина скрытия"),
    };
}
