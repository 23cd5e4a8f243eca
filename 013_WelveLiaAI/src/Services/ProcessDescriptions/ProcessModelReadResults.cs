/*
 * Temporarily switches the UI culture for a response and restores it on disposal, and defines
 * immutable records that carry either one fragment of one process map, with its position among
 * maps and fragments, or a whole map's nodes and connectors.
 */
using System.Globalization;
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;

namespace WelveLia.AI.Services.ProcessDescriptions;

internal sealed class ResponseCultureScope : IDisposable
{
    /// <summary>
    /// The field initializer runs before the constructor body changes the culture, so Dispose
    /// restores the culture from before this scope.
    /// </summary>
    private readonly CultureInfo _previous = CultureInfo.CurrentUICulture;

    public ResponseCultureScope(string culture)
    {
        // An unknown culture name makes GetCultureInfo throw, which leaves the culture unchanged
        // and no scope to dispose.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
    }

    public void Dispose()
    {
        CultureInfo.CurrentUICulture = _previous;
    }
}

public sealed record ProcessModelReadResult(
    int MapCount,
    int MapIndex,
    int FragmentCount,
    int FragmentIndex,
    ProcessModelSource Source,
    ProcessModelFragment Fragment);

public sealed record ProcessModelOverview(
    int MapCount,
    int MapIndex,
    ProcessModelSource Source,
    string? Title,
    string Notation,
    IReadOnlyList<ProcessModelOverviewNode> Nodes,
    IReadOnlyList<ProcessModelOverviewConnector> Connectors,
    IReadOnlyList<Guid> FocusNodeIds,
    IReadOnlyList<Guid> FocusConnectorIds);

public sealed record ProcessModelOverviewNode(
    Guid Id,
    string Type,
    string? Label,
    Guid? ParentId,
    bool IsBoundary,
    IReadOnlyList<string> Markers,
    Guid? NestedMapId,
    Guid? ReferencedMapId);

public sealed record ProcessModelOverviewConnector(
    Guid Id,
    Guid SourceId,
    Guid TargetId,
    string Type,
    string? Label,
    IReadOnlyList<string> Markers);
