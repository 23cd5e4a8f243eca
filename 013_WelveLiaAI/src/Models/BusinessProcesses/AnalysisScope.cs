namespace WelveLia.AI.Models.BusinessProcesses;

/// <summary>Where the analysis window's end comes from: the caller's bounds, the data span's end, or nothing known.</summary>
public enum AnalysisAnchor { Explicit, DataSpanEnd, Unanchored }

/// <summary>The analysis window of a business process, with the span of its loaded data.</summary>
public sealed record AnalysisScope(
    DateTime? From,
    DateTime? To,
    DateTime? DataSpanStart,
    DateTime? DataSpanEnd,
    int DefaultWindowDays,
    AnalysisAnchor Anchor)
{
    /// <summary>True when both From and To are set.</summary>
    public bool HasWindow => From.HasValue && To.HasValue;
}

/// <summary>Whether a business process has data: none, being loaded, loaded, or the last load failed.</summary>
public enum BusinessProcessDataState { Empty, Loading, Ready, LoadFailed }
