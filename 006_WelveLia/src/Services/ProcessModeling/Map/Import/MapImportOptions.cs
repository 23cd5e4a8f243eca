/*
 * Optional switches for one map import.
 */
using System.Collections.Generic;

namespace WelveLia.Services.ProcessModeling.Map.Import;

public readonly record struct MapImportOptions()
{
    public bool ImportChildMap { get; init; }
    public bool ImportComments { get; init; }
    public bool ImportOssProps { get; init; }
    /// <summary>
    /// Starts as an empty dictionary through the () constructor, but default(MapImportOptions)
    /// leaves it null.
    /// </summary>
    public Dictionary<int, string> VisioComparison { get; init; } = [];
}
