/*
 * Carries everything needed to create one connector between two nodes of a process map version:
 * endpoint node ids and point indexes, style, markers, line style, animation, label position and
 * waypoints. Through IResourceRequest it reports ProcessId as the resource id, so the connector is
 * keyed to its owning process and not to its own Id.
 */
using WelveLia.Domain.Common.Interfaces;
using WelveLia.ViewModels.Map;
using System;
using System.Collections.Generic;

namespace WelveLia.InputModels;

public record ConnectorCreateRequest : IResourceRequest
{
    /// <summary>
    /// Nullable, so a caller may leave it out; GetResourceId never reads it.
    /// </summary>
    public Guid? Id { get; init; }
    public Guid ProcessId { get; init; }
    public int ProcessVersion { get; init; }
    public Guid BeginNodeId { get; init; }
    public Guid EndNodeId { get; init; }
    public int BeginNodePointIndex { get; init; }
    public int EndNodePointIndex { get; init; }
    public string Style { get; init; }
    public bool Locked { get; init; }
    public string Text { get; init; }
    public string Type { get; init; }
    public string MarkerStart { get; init; }
    public string MarkerEnd { get; init; }
    public string LineStyle { get; init; }
    public bool Animated { get; init; }
    public double LabelPosition { get; init; }
    public List<FlowMapConnectorWaypointViewModel> Waypoints { get; init; }

    public ConnectorCreateRequest()
    {

    }

    /// <inheritdoc />
    public string GetResourceId() => ProcessId.ToString();
}
