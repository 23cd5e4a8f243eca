namespace WelveLia.TaskMining.Read;

/// <summary>
/// Relative complexity requirement band.
/// </summary>
public enum ComplexityBand
{
    /// <summary>Lowest band.</summary>
    Low = 0,

    /// <summary>Middle band.</summary>
    Medium = 1,

    /// <summary>Upper band.</summary>
    High = 2,
}
