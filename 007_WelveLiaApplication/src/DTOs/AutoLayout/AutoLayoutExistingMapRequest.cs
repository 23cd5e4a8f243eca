/*
 * Names the map and branch to lay out; GetResourceId exposes the map id as text.
 */
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Application.DTOs.AutoLayout;

public sealed record AutoLayoutExistingMapRequest : IResourceRequest
{
    public required Guid MapId { get; init; }
    public required Guid BranchId { get; init; }

    public string GetResourceId() => MapId.ToString();
}
