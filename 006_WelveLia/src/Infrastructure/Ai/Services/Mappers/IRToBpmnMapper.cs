/*
 * Turns a parsed process intermediate representation into a ProcessMapDto, using either BPMN or
 * EPC type names. Map first makes a pool step for each role and picks a default pool. It then
 * converts nodes and data objects into steps placed in pools, and builds sequence and data-flow
 * connections by looking up ids in a shared IR-id-to-DTO-id dictionary. Pools that end up holding
 * nothing are dropped. MapNodeType and MapRoleTypeToEpc translate IR kinds into notation-specific
 * type strings, and every call generates fresh GUIDs, so mapping the same IR twice yields
 * different step ids.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Infrastructure.Ai.Models.IR;

namespace WelveLia.Infrastructure.Ai.Services.Mappers;

public class IRToBpmnMapper
{
    private readonly ILogger<IRToBpmnMapper> _logger;

    public IRToBpmnMapper(ILogger<IRToBpmnMapper> logger)
    {
        _logger = logger;
    }

    public ProcessMapDto Map(ProcessIR ir, string notation)
    {
        // Any notation other than "bpmn" in any letter case, including null, gets EPC type names
        // everywhere below.
        bool isBpmn = string.Equals(notation, "bpmn", StringComparison.OrdinalIgnoreCase);

        // map: role id -> new pool guid
        var guidMap = new Dictionary<string, Guid>();

        var poolDtos = new List<ProcessStepDto>();

        foreach (var role in ir.Roles)
        {
            var guid = Guid.NewGuid();
            // If two roles share an Id, the later pool's guid wins for all later lookups by role
            // id.
            guidMap[role.Id] = guid;

            poolDtos.Add(new ProcessStepDto
            {
                Id = guid.ToString(),
                Name = role.Name,
                Description = $"Пул для роли: {role.Name}",
                Type = isBpmn ? "horizontalRoad" : MapRoleTypeToEpc(role.RoleType),
                Properties = new Dictionary<string, object>
                {
                    { "role_type", role.RoleType },
                    { "is_pool", true }
                }
            });
        }

        // The first role's pool is the fallback; with no roles this stays null, and then no node
        // or data object gets a GroupId.
        Guid? defaultPoolId = poolDtos.Count > 0 ? Guid.Parse(poolDtos.First().Id) : null;
        
        // Если пулов несколько, то дефолтный пул - самая упоминаемая в шагах роль
        if (poolDtos.Count > 1)
        {
            var roleCounts = ir.Nodes.Where(node => node.Type == IRNodeType.Step && node.ResponsibleRoleId != null)
                                     .GroupBy(node => node.ResponsibleRoleId!)
                                     .ToDictionary(group => group.Key, group => group.Count());

            // With no counted steps, FirstOrDefault yields a default pair whose Key is null, so
            // the first pool stays the default. Example: steps owned by A, B, A give A a count of
            // 2, making A's pool the default.
            var mostFrequentRoleId = roleCounts.OrderByDescending(kvp => kvp.Value).FirstOrDefault().Key;

            // A role id used by steps but absent from ir.Roles has no pool, so the default is left
            // unchanged.
            if (mostFrequentRoleId != null && guidMap.TryGetValue(mostFrequentRoleId, out var defaultGuid))
            {
                defaultPoolId = defaultGuid;
            }
        }

        // nodes for the map
        var nodeDtos = new List<ProcessStepDto>();
        // Node ids and data object ids share this one dictionary, so a data object whose id equals
        // a node's id replaces that node as the endpoint of later connections.
        var idMapping = new Dictionary<string, string>(); // irId -> dtoId mapping

        foreach (var node in ir.Nodes)
        {
            var dtoId = Guid.NewGuid().ToString();
            idMapping[node.Id] = dtoId;

            var type = MapNodeType(node, isBpmn);

            Guid? groupId = null;
            // Whenever at least one pool exists, every node lands in a pool: its own role's pool
            // if known, otherwise the default.
            if (defaultPoolId.HasValue)
            {
                if (node.ResponsibleRoleId != null && guidMap.TryGetValue(node.ResponsibleRoleId, out var poolGuid))
                {
                    groupId = poolGuid;
                }
                else
                {
                    groupId = defaultPoolId;
                }
            }

            nodeDtos.Add(new ProcessStepDto
            {
                Id = dtoId,
                Name = node.Name,
                Description = node.Description,
                Type = type,
                GroupId = groupId,
                Properties = new Dictionary<string, object>
                {
                    { "source", node.Source.ToString() },
                    { "confidence", node.Confidence },
                    { "ir_node_id", node.Id }
                }
            });
        }

        var dataObjectDtos = new List<ProcessStepDto>();

        foreach (var obj in ir.DataObjects)
        {
            var dtoId = Guid.NewGuid().ToString();
            idMapping[obj.Id] = dtoId;

            Guid? dataGroupId = null;
            if (defaultPoolId.HasValue)
            {
                // Попытка угадать пул по связанному шагу
                var relatedStepIrId = obj.StepRelations.Keys.FirstOrDefault();
                if (relatedStepIrId != null)
                {
                    var step = ir.Nodes.FirstOrDefault(node => node.Id == relatedStepIrId);
                    if (step?.ResponsibleRoleId != null && guidMap.TryGetValue(step.ResponsibleRoleId, out var poolGuid))
                    {
                        dataGroupId = poolGuid;
                    }
                }

                if (dataGroupId == null)
                {
                    dataGroupId = defaultPoolId;
                }
            }

            dataObjectDtos.Add(new ProcessStepDto
            {
                Id = dtoId,
                Name = obj.Name,
                Description = obj.Description,
                Type = isBpmn ? obj.DataType : "document",
                GroupId = dataGroupId
            });
        }

        // Connections
        var connectionDtos = new List<ProcessConnectionDto>();

        foreach (var edge in ir.Edges)
        {
            // Edges with an unresolved target are logged and skipped, while edges whose endpoints
            // are missing from idMapping are dropped without a log.
            if (string.IsNullOrEmpty(edge.ToNodeId))
            {
                _logger.LogWarning("Пропуск связи с неразрешённой ссылкой: {Ref}", edge.UnresolvedTargetRef);
                continue;
            }

            if (idMapping.TryGetValue(edge.FromNodeId, out var fromDtoId) && 
                idMapping.TryGetValue(edge.ToNodeId, out var toDtoId))
            {
                connectionDtos.Add(new ProcessConnectionDto
                {
                    Id = Guid.NewGuid().ToString(),
                    FromStepId = fromDtoId,
                    ToStepId = toDtoId,
                    Condition = edge.Condition,
                    Type = string.IsNullOrEmpty(edge.Condition) ? "normal" : "conditional"
                });
            }
        }

        // Data flow relations from DataObjects
        foreach (var obj in ir.DataObjects)
        {
            if (!idMapping.TryGetValue(obj.Id, out var objDtoId)) continue;

            foreach (var (stepIrId, relationType) in obj.StepRelations)
            {
                // Relations pointing to step ids that were never mapped are ignored.
                if (!idMapping.TryGetValue(stepIrId, out var stepDtoId)) continue;

                var connection = new ProcessConnectionDto
                {
                    Id = Guid.NewGuid().ToString(),
                    Type = relationType == "input" ? "inputData" : "outputData"
                };

                // Only the exact string "input" makes data flow from object to step; any other
                // relation value is treated as output, flowing from step to object.
                if (relationType == "input")
                {
                    connection.FromStepId = objDtoId;
                    connection.ToStepId = stepDtoId;
                }
                else
                {
                    connection.FromStepId = stepDtoId;
                    connection.ToStepId = objDtoId;
                }

                connectionDtos.Add(connection);
            }
        }

        // Отфильтруем список пулов: оставим только те, в которых есть хотя бы один объект
        var usedPoolIds = nodeDtos.Concat(dataObjectDtos)
            .Where(step => step.GroupId.HasValue)
            .Select(step => step.GroupId!.Value)
            .ToHashSet();

        // Example: three roles where only two own steps or data objects, so the third pool is
        // removed. The default pool survives only if something was placed in it.
        poolDtos.RemoveAll(pool => !usedPoolIds.Contains(Guid.Parse(pool.Id)));

        // Steps are ordered with pools first, then nodes, then data objects, so pool entries come
        // before the steps that reference them through GroupId.
        var orderedSteps = new List<ProcessStepDto>();
        orderedSteps.AddRange(poolDtos);
        orderedSteps.AddRange(nodeDtos);
        orderedSteps.AddRange(dataObjectDtos);

        return new ProcessMapDto
        {
            Id = ir.SourceBoundaryId ?? Guid.NewGuid().ToString(),
            Name = ir.ProcessName,
            Description = ir.ProcessDescription ?? string.Empty,
            Steps = orderedSteps,
            Connections = connectionDtos,
            Confidence = ir.Metrics.CompletenessScore,
            Metadata = System.Text.Json.JsonSerializer.Serialize(new
            {
                ir.Metrics,
                parserCoverage = ir.Metrics.ParserCoverage,
                warnings = ir.Metrics.Warnings
            })
        };
    }

    /// <summary>
    /// The EPC mapping collapses all event kinds to "event". The BPMN mapping also uses
    /// EventSubType, and any unlisted sub-type falls back to the plain "none" variant. Unknown
    /// gateway kinds become exclusive in both notations, and unknown node types become activities
    /// or tasks.
    /// </summary>
    private static string MapNodeType(IRNode node, bool isBpmn)
    {
        if (!isBpmn)
        {
            return node.Type switch
            {
                IRNodeType.Step => "activity",
                IRNodeType.Gateway => node.GatewayKind switch
                {
                    GatewayKind.Exclusive => "xor",
                    GatewayKind.Parallel => "and",
                    GatewayKind.Inclusive => "or",
                    _ => "xor"
                },
                IRNodeType.StartEvent or IRNodeType.EndEvent or IRNodeType.IntermediateEvent => "event",
                _ => "activity"
            };
        }

        return node.Type switch
        {
            IRNodeType.Step => "task",
            IRNodeType.Gateway => node.GatewayKind switch
            {
                GatewayKind.Exclusive => "gateway_xor",
                GatewayKind.Parallel => "gateway_parallel",
                GatewayKind.Inclusive => "gateway_or",
                _ => "gateway_xor"
            },
            IRNodeType.StartEvent => node.EventSubType switch
            {
                "Message" => "start_event_message",
                "Timer" => "start_event_timer",
                "Signal" => "start_event_signal",
                _ => "start_event_none"
            },
            IRNodeType.EndEvent => node.EventSubType switch
            {
                "Message" => "end_event_message",
                "Error" => "end_event_error",
                _ => "end_event_none"
            },
            IRNodeType.IntermediateEvent => node.EventSubType switch
            {
                "Timer" => "intermediate_event_catch_timer",
                "Message" => "intermediate_event_catch_message",
                _ => "intermediate_event_catch_none"
            },
            _ => "task"
        };
    }

    /// <summary>
    /// Any role type other than "system" or "department", including unexpected casing, maps to the
    /// generic "role" shape.
    /// </summary>
    private static string MapRoleTypeToEpc(string roleType)
    {
        return roleType switch
        {
            "system" => "it_system",
            "department" => "organizational_unit",
            _ => "role"
        };
    }
}
