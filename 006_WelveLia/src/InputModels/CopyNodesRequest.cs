/*
 * Describes copying a set of nodes from one parent and version to another, with an offset,
 * per-node absolute positions keyed by string, and a mass-center position.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.InputModels;
using System;
using System.Collections.Generic;

namespace WelveLia.InputModels;

public class CopyNodesRequest
{
    public Guid OldParentId { get; set; }
    public int OldVersion { get; set; }
    public Guid NewParentId { get; set; }
    public int NewVersion { get; set; }
    public Position Offset { get; set; }
    public List<TypedNodeMultipleRequest> Nodes { get; set; }
    public Dictionary<string, MapNodePositionDto> NodeAbsoluteValues { get; set; }
    public Position MassCenter { get; set; }
}
