using WelveLia.Mining.Models;

namespace WelveLia.Mining.Internal;

/// <summary>Одна из частей, на которые разделяется множество активностей.</summary>
internal sealed record ActivityPart(
    BitRow Activities,
    BitRow StartActivities,
    BitRow EndActivities
);

/// <summary>
/// Результат одного разделения: операция узла и его дети (<paramref name="Parts"/>).
/// </summary>
internal sealed record ProcessTreeCut(
    ProcessTreeOperator Operator,
    IReadOnlyList<ActivityPart> Parts
);
