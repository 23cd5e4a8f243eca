/*
 * Attaches properties to callouts on one map branch. One method takes callouts plus the branch's
 * nodes and returns the filled callout list. The other builds the callout view model for one
 * parent node from the selected template ids.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Shared.ViewModels.ProcessModeling;

namespace WelveLia.Services.ProcessModeling.Map;

public interface ICalloutPropertyService
{
    Task<List<MapCalloutDto>> FillCalloutsWithPropertiesAsync(
        List<MapCalloutDto> callouts,
        List<MapNodeDto> nodes,
        Guid mapId,
        Guid branchId,
        CancellationToken ct = default);

    Task<FlowNodeCalloutPropsViewModel> ResolveCalloutPropsAsync(
        Guid mapId,
        Guid branchId,
        Guid parentNodeId,
        List<int> selectedTemplateIds,
        CancellationToken ct = default);
}
