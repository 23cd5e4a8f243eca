/*
 * Builds the connection list for a generated process model from steps and nodes that earlier
 * extractors produced. Build starts with the connections the extractors already made: gateway and
 * data links, plus business-object links outside BPMN mode. It then adds pool-to-step associations
 * from role responsibilities, start and end event links, and fallback links between consecutive
 * steps, and finally places intermediate events inline or as boundary events. The order of these
 * passes matters, because later passes inspect and rewire the connections earlier ones created. As
 * a side effect, event nodes may have their GroupId changed in place.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Infrastructure.Ai.Services;
using WelveLia.Infrastructure.Ai.Services.Verification;

namespace WelveLia.Services.AiWizard;

public static class ProcessFlowConnectionBuilder
{
    /// <summary>
    /// Returns a new list, but the gateway, data and business-object connection objects in it are
    /// the extractors' own instances, so the inline pass below changes their ToStepId in place.
    /// </summary>
    public static List<ProcessConnectionDto> Build(
        List<ProcessStepDto> steps,
        EventExtractionResult eventResult,
        GatewayExtractionResult gatewayResult,
        DataExtractionResult dataResult,
        RolesExtractionResult rolesResult,
        BusinessObjectExtractionResult businessObjectResult,
        bool isBpmn,
        ILogger logger)
    {
        var connections = new List<ProcessConnectionDto>();
        // Lookup of nodes that take part in sequence flow: steps, events and gateways, filtered by
        // type in BPMN mode. When ids repeat, the first occurrence wins, so a step beats an event
        // or gateway with the same id.
        var flowNodesById = steps
            .Concat(eventResult.StartEventNodes)
            .Concat(eventResult.IntermediateEventNodes)
            .Concat(eventResult.EndEventNodes)
            .Concat(gatewayResult.GatewayNodes)
            .Where(node => !isBpmn || BpmnFlowTopologyAnalyzer.IsFlowNodeType(node.Type))
            .GroupBy(node => node.Id)
            .ToDictionary(group => group.Key, group => group.First());
        // Every node id present in the model, including data objects, storages, pools and, outside
        // BPMN mode, business objects; it is used only to check that a responsibility points at an
        // existing node.
        var createdStepIds = new HashSet<string>(steps.Select(s => s.Id));
        createdStepIds.UnionWith(eventResult.StartEventNodes.Select(n => n.Id));
        createdStepIds.UnionWith(eventResult.IntermediateEventNodes.Select(n => n.Id));
        createdStepIds.UnionWith(eventResult.EndEventNodes.Select(n => n.Id));
        createdStepIds.UnionWith(gatewayResult.GatewayNodes.Select(n => n.Id));
        createdStepIds.UnionWith(dataResult.DataObjectNodes.Select(n => n.Id));
        createdStepIds.UnionWith(dataResult.DataStorageNodes.Select(n => n.Id));
        createdStepIds.UnionWith(rolesResult.PoolNodes.Select(n => n.Id));

        if (!isBpmn)
        {
            createdStepIds.UnionWith(businessObjectResult.ProductNodes.Select(n => n.Id));
            createdStepIds.UnionWith(businessObjectResult.RiskNodes.Select(n => n.Id));
            createdStepIds.UnionWith(businessObjectResult.EntityNodes.Select(n => n.Id));
            createdStepIds.UnionWith(businessObjectResult.ClusterNodes.Select(n => n.Id));
        }

        // Extractor connections go in first so the duplicate checks in later passes already see
        // them.
        connections.AddRange(gatewayResult.Connections);
        connections.AddRange(dataResult.DataConnections);
        if (!isBpmn)
        {
            connections.AddRange(businessObjectResult.BusinessObjectConnections);
        }

        // Связи роль -> этап по responsibilities
        if (rolesResult.Roles.Count > 0 && rolesResult.PoolNodes.Count > 0)
        {
            // Pools are matched to roles by name, ignoring case, so role "Manager" finds pool
            // "manager"; pools with a null name share the empty key, and only the first pool per
            // name is kept.
            var roleToPool = rolesResult.PoolNodes
                .GroupBy(p => p.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var createdRoleConnections = new HashSet<string>();

            foreach (var role in rolesResult.Roles)
            {
                var roleName = role.RoleName ?? string.Empty;
                if (!roleToPool.TryGetValue(roleName, out var poolNode)) continue;

                foreach (var resp in role.Responsibilities ?? new List<RoleResponsibility>())
                {
                    if (string.IsNullOrWhiteSpace(resp.StepId)) continue;
                    if (!createdStepIds.Contains(resp.StepId)) continue;

                    // The key deduplicates by pool, step and lower-cased responsibility type, e.g.
                    // "p1->s3:executor"; a null type yields "p1->s3:", so untyped duplicates also
                    // collapse to one.
                    var key = $"{poolNode.Id}->{resp.StepId}:{resp.ResponsibilityType?.ToLowerInvariant()}";
                    if (!createdRoleConnections.Add(key)) continue;

                    // The association carries the responsibility type as its Condition, or null
                    // when the type is blank.
                    connections.Add(new ProcessConnectionDto
                    {
                        Id = Guid.NewGuid().ToString(),
                        FromStepId = poolNode.Id,
                        ToStepId = resp.StepId,
                        Type = "association",
                        Condition = string.IsNullOrWhiteSpace(resp.ResponsibilityType) ? null : resp.ResponsibilityType
                    });
                }
            }
        }

        // Обработка start events - связываем с первым шагом
        foreach (var startEvent in eventResult.StartEventNodes)
        {
            // A related_step_id that matches no step falls through to the group search below, just
            // like a missing one.
            var relatedStepId = GetRelatedStepId(startEvent);
            ProcessStepDto? firstStep = !string.IsNullOrEmpty(relatedStepId)
                ? steps.FirstOrDefault(step => step.Id == relatedStepId)
                : null;

            // The group comparison also matches when both GroupIds are null, so an ungrouped start
            // event links to the first ungrouped step.
            firstStep ??= steps.FirstOrDefault(step => step.GroupId == startEvent.GroupId);

            if (firstStep != null)
            {
                // An ungrouped event inherits its target's group; an existing group is never
                // overwritten here.
                if (!startEvent.GroupId.HasValue && firstStep.GroupId.HasValue)
                {
                    startEvent.GroupId = firstStep.GroupId;
                }

                connections.Add(new ProcessConnectionDto
                {
                    Id = Guid.NewGuid().ToString(),
                    FromStepId = startEvent.Id,
                    ToStepId = firstStep.Id,
                    Type = "normal"
                });
            }
            else
            {
                // Without a target the start event stays unconnected.
                logger.LogWarning("Нет целевого шага для start event '{EventName}'", startEvent.Name);
            }
        }

        // Обработка end events - связываем с последним шагом
        foreach (var endEvent in eventResult.EndEventNodes)
        {
            var relatedStepId = GetRelatedStepId(endEvent);
            ProcessStepDto? lastStep = !string.IsNullOrEmpty(relatedStepId)
                ? steps.FirstOrDefault(step => step.Id == relatedStepId)
                : null;

            // LastOrDefault picks the last step of the event's group, mirroring the first-step
            // rule for start events.
            lastStep ??= steps.LastOrDefault(step => step.GroupId == endEvent.GroupId);

            if (lastStep != null)
            {
                if (!endEvent.GroupId.HasValue && lastStep.GroupId.HasValue)
                {
                    endEvent.GroupId = lastStep.GroupId;
                }

                connections.Add(new ProcessConnectionDto
                {
                    Id = Guid.NewGuid().ToString(),
                    FromStepId = lastStep.Id,
                    ToStepId = endEvent.Id,
                    Type = "normal"
                });
            }
            else
            {
                logger.LogWarning("Нет исходного шага для end event '{EventName}'", endEvent.Name);
            }
        }

        // Связи в порядке создания шагов ТОЛЬКО для существующих в steps
        var orderedSteps = steps.Where(step => flowNodesById.ContainsKey(step.Id)).ToList();
        // With fewer than two ordered steps the bound is 0 or -1 and no link is added.
        for (int i = 0; i < orderedSteps.Count - 1; i++)
        {
            // A step that already has an outgoing flow connection to a flow node is not chained;
            // e.g. with steps A, B, C and a gateway link A->G, only B->C is added. Links to end
            // events made above also count when IsFlowConnection accepts their type.
            var currentStep = orderedSteps[i];
            // Проверяем, что связи еще нет
            var hasConnection = connections.Any(c => 
                c.FromStepId == currentStep.Id &&
                BpmnFlowTopologyAnalyzer.IsFlowConnection(c.Type) &&
                flowNodesById.ContainsKey(c.ToStepId));

            if (!hasConnection)
            {
                connections.Add(new ProcessConnectionDto
                {
                    Id = Guid.NewGuid().ToString(),
                    FromStepId = currentStep.Id,
                    ToStepId = orderedSteps[i + 1].Id,
                    Type = "normal"
                });
            }
        }

        // Обработка intermediate events - вставляем или прикрепляем к задачам по типу
        foreach (var intermediateEvent in eventResult.IntermediateEventNodes)
        {
            // Intermediate events run last so they can attach to, or splice into, the links built
            // so far.
            var relatedStepId = GetRelatedStepId(intermediateEvent);

            if (string.IsNullOrEmpty(relatedStepId))
            {
                // Intermediate без related_step_id связывать не с чем — пропускаем.
                logger.LogWarning(
                    "Intermediate event '{EventName}' без related_step_id — будет удалён нормализатором",
                    intermediateEvent.Name);
                continue;
            }

            var currentStep = steps.FirstOrDefault(step => step.Id == relatedStepId);
            if (currentStep == null)
            {
                logger.LogWarning(
                    "Intermediate event '{EventName}': related_step_id '{StepId}' не найден среди шагов",
                    intermediateEvent.Name, relatedStepId);
                continue;
            }

            // Unlike start and end events, the intermediate event always takes its step's group
            // when the step has one, replacing any group it had.
            if (currentStep.GroupId.HasValue)
            {
                intermediateEvent.GroupId = currentStep.GroupId.Value;
            }

            // Only the exact, case-sensitive value "boundary" selects boundary handling; any other
            // value is treated as inline.
            var attachmentType = GetAttachmentType(intermediateEvent);

            if (attachmentType == "boundary")
            {
                // Boundary: фиксируем связь event → следующий шаг; дуг в related_step_id мы НЕ создаём.
                var followingStep = FindNextStepInFlow(currentStep, orderedSteps, connections, flowNodesById);
                // The boundary event gets an outgoing link to whatever follows its step; if
                // nothing follows, the event is only logged, with no link.
                if (followingStep != null)
                {
                    connections.Add(new ProcessConnectionDto
                    {
                        Id = Guid.NewGuid().ToString(),
                        FromStepId = intermediateEvent.Id,
                        ToStepId = followingStep.Id,
                        Type = "normal"
                    });
                }

                logger.LogDebug(
                    "Boundary event '{EventName}' прикреплён к задаче '{StepName}'",
                    intermediateEvent.Name, currentStep.Name);
            }
            else
            {
                // inline (по умолчанию): вставляем промежуточное событие в поток перед текущим шагом.
                // Перенаправляем только входящие flow-связи между узлами потока.
                var incomingConnections = connections
                    .Where(c => c.ToStepId == relatedStepId &&
                        BpmnFlowTopologyAnalyzer.IsFlowConnection(c.Type) &&
                        flowNodesById.ContainsKey(c.FromStepId))
                    .ToList();

                // Each incoming flow link is redirected to the event, then the event links to the
                // step: A->B with event E on B becomes A->E and E->B. A second inline event E2 on
                // B, when E is itself a flow node, turns E->B into E->E2 and adds E2->B, so events
                // chain in list order.
                foreach (var connection in incomingConnections)
                {
                    connection.ToStepId = intermediateEvent.Id;
                }

                connections.Add(new ProcessConnectionDto
                {
                    Id = Guid.NewGuid().ToString(),
                    FromStepId = intermediateEvent.Id,
                    ToStepId = relatedStepId,
                    Type = "normal"
                });

                logger.LogDebug(
                    "Inline event '{EventName}' вставлен перед задачей '{StepName}'",
                    intermediateEvent.Name, currentStep.Name);
            }
        }

        return connections;
    }

    /// <summary>
    /// Reads related_step_id from the node properties; values that are not strings, or that are
    /// blank, give an empty string.
    /// </summary>
    private static string GetRelatedStepId(ProcessStepDto eventNode)
    {
        if (eventNode.Properties != null &&
            eventNode.Properties.TryGetValue("related_step_id", out var relatedStepIdObj) &&
            relatedStepIdObj is string relatedStepId &&
            !string.IsNullOrWhiteSpace(relatedStepId))
        {
            return relatedStepId;
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads attachment_type, defaulting to "inline" when it is absent, not a string or blank.
    /// </summary>
    private static string GetAttachmentType(ProcessStepDto eventNode)
    {
        if (eventNode.Properties != null &&
            eventNode.Properties.TryGetValue("attachment_type", out var typeObj) &&
            typeObj is string attachmentType &&
            !string.IsNullOrWhiteSpace(attachmentType))
        {
            return attachmentType;
        }

        return "inline";
    }
    
    /// <summary>
    /// Returns the target of the first outgoing flow connection, which may be a gateway or event
    /// rather than a step, before falling back to list order.
    /// </summary>
    private static ProcessStepDto? FindNextStepInFlow(
        ProcessStepDto currentStep,
        List<ProcessStepDto> steps,
        List<ProcessConnectionDto> connections,
        IReadOnlyDictionary<string, ProcessStepDto> flowNodesById)
    {
        // Ищем следующую связь от текущего шага
        var nextConnection = connections.FirstOrDefault(c =>
            c.FromStepId == currentStep.Id &&
            BpmnFlowTopologyAnalyzer.IsFlowConnection(c.Type) &&
            flowNodesById.ContainsKey(c.ToStepId));

        if (nextConnection != null)
            return flowNodesById[nextConnection.ToStepId];

        // Если нет связи, возвращаем следующий шаг в порядке создания
        var currentIndex = steps.IndexOf(currentStep);
        // The fallback is the next entry in the given list; a step missing from it, where IndexOf
        // returns -1, or the last entry gives null.
        if (currentIndex >= 0 && currentIndex < steps.Count - 1)
            return steps[currentIndex + 1];

        return null;
    }
}
