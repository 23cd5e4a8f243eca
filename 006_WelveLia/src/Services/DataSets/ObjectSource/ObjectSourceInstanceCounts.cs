namespace WelveLia.Services.DataSets.ObjectSource;

/// <summary>
/// Per-(notationName, elementName) counts of <see cref="Domain.Models.NotationObjectSourceModel"/> rows,
/// pre-computed once per MatrixAsync request and shared between IsStubRequired and
/// isStubDowngradeCandidate evaluation. Keys are normalized: notation name lowercased + element name as-is.
/// </summary>
public sealed class ObjectSourceInstanceCounts
{
    private readonly IReadOnlyDictionary<(string NotationName, string ElementName), int> _countsByPair;

    /// <summary>
    /// Keys must already hold lowercased notation names; For lowercases only its argument, so a
    /// mixed-case key is never found.
    /// </summary>
    public ObjectSourceInstanceCounts(IReadOnlyDictionary<(string NotationName, string ElementName), int> countsByPair)
    {
        _countsByPair = countsByPair;
    }

    /// <summary>
    /// A null name matches an empty-string key, and a pair with no entry counts as zero.
    /// </summary>
    public int For(string notationName, string elementName)
        => _countsByPair.GetValueOrDefault((notationName?.ToLowerInvariant() ?? string.Empty, elementName ?? string.Empty));

    public bool HasAny(string notationName, string elementName)
        => For(notationName, elementName) > 0;

    public static ObjectSourceInstanceCounts Empty { get; }
        = new(new Dictionary<(string, string), int>());
}
