/*
 * Rewrites a BPMN process map in place through a fixed sequence of passes. All of them read and
 * mutate the same Steps and Connections lists, so each pass sees the edits of the ones before it.
 * Maps in another notation, or without any horizontalRoad step, are left untouched. Nothing is
 * returned and no new map is built; callers read the mutated DTO. Generated gateways are marked in
 * their Properties so they can be told apart from modelled ones.
 */
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Infrastructure.Ai.Services.Verification;

/// <summary>
/// BPMN-нормализатор: финальная зачистка BPMN-структуры перед отправкой результата.
/// </summary>
/// <remarks>
/// Выполняется после успешной верификации, до финального ответа.
/// Работает только когда notation == "bpmn" и карта содержит пулы.
///
/// Что исправляет:
/// 1. Orphan-элементы (с groupId=null) — наследует groupId от connected пула.
/// 2. Sequence flow между пулами (элемент в пуле А → элемент в пуле Б) — конвертирует в messageFlow.
/// 3. Дубликаты коннекторов — удаляет.
/// 4. Сиротские элементы без connections вообще — удаляет.
/// 5. Элементы с несколькими входящими/исходящими sequence flow — вставляет merge/split-шлюзы.
/// </remarks>
public class BpmnComplianceNormalizer
{
    private readonly ILogger<BpmnComplianceNormalizer> _logger;

    /// <summary>
    /// Only steps of type horizontalRoad count as pools; like every set here, matching ignores
    /// case.
    /// </summary>
    private static readonly HashSet<string> PoolTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "horizontalRoad"
    };

    /// <summary>
    /// Used only in the last pass, so that gateways never get gateways of their own.
    /// </summary>
    private static readonly HashSet<string> GatewayTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "gateway_xor", "gateway_or", "gateway_and", "gateway_event", "gateway_complex", "gateway_parallel"
    };

    private static readonly HashSet<string> DataFlowTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "inputData", "outputData"
    };

    /// <summary>
    /// These are the only connector types treated as sequence flow: they are converted across
    /// groups in pass 2 and counted in pass 5, and message or any other type is ignored by both
    /// passes.
    /// </summary>
    private static readonly HashSet<string> SequenceFlowTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "normal", "conditional"
    };

    /// <summary>
    /// Data objects and stores are exempt both from dangling-node removal and from gateway
    /// insertion.
    /// </summary>
    private static readonly HashSet<string> DataElementTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "dataObject", "dataStorage"
    };

    public BpmnComplianceNormalizer(ILogger<BpmnComplianceNormalizer> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Нормализует BPMN-карту: исправляет пул-принадлежность, типы коннекторов, удаляет висячие элементы.
    /// Вызывается только когда notation == "bpmn" и карта содержит пулы.
    /// </summary>
    public void Normalize(ProcessMapDto map, string notation)
    {
        if (!string.Equals(notation, "bpmn", StringComparison.OrdinalIgnoreCase))
            return;

        var pools = map.Steps.Where(s => PoolTypes.Contains(s.Type)).ToList();
        if (pools.Count == 0)
            return;

        // Order matters. Pool inheritance runs first so that pass 2 sees the inferred GroupIds.
        // Conversion precedes deduplication because the key includes the type, so a converted flow
        // that now matches an existing message connector is dropped. Both run before pass 5 so
        // that duplicates and cross-pool flows don't inflate the sequence-flow counts that trigger
        // gateways.
        InheritPoolForOrphanElements(map, pools);
        ConvertCrossPoolSequenceFlows(map, pools);
        DeduplicateConnections(map);
        RemoveDanglingNodes(map, pools);
        NormalizeTaskConnectors(map);

        _logger.LogInformation(
            "BPMN-нормализация завершена для карты '{MapName}': {StepCount} элементов, {ConnCount} коннекторов",
            map.Name, map.Steps.Count, map.Connections.Count);
    }

    // ==========================================================================
    // Фаза 1: наследование пула для orphan-элементов
    // ==========================================================================

    private void InheritPoolForOrphanElements(ProcessMapDto map, List<ProcessStepDto> pools)
    {
        // Every pool Id must parse as a Guid or Guid.Parse throws. ToDictionary likewise throws if
        // two non-pool steps share an Id.
        var poolIds = pools.Select(p => Guid.Parse(p.Id)).ToHashSet();
        var elementById = map.Steps
            .Where(s => !PoolTypes.Contains(s.Type))
            .ToDictionary(s => s.Id);

        var orphans = elementById.Values.Where(e => e.GroupId == null).ToList();
        if (orphans.Count == 0)
            return;

        // The dictionary holds the same step objects, so a pool assigned to one orphan is visible
        // to later orphans. Example: A is in pool P and flows A → B → C run to ungrouped B and C.
        // If B precedes C in Steps, B gets P through its incoming flow and C then gets P from B;
        // if C comes first, C stays ungrouped.
        foreach (var orphan in orphans)
        {
            Guid? inferredPoolId = null;

            // Ищем пул по исходящим connections
            var outgoing = map.Connections.Where(c => c.FromStepId == orphan.Id);
            // Outgoing targets win over incoming sources. Within each direction, the first
            // connection in list order whose other end sits in a pool decides, and a GroupId that
            // is not a pool Id is ignored.
            foreach (var conn in outgoing)
            {
                if (elementById.TryGetValue(conn.ToStepId, out var target) &&
                    target.GroupId != null && poolIds.Contains(target.GroupId.Value))
                {
                    inferredPoolId = target.GroupId;
                    break;
                }
            }

            // Если не нашли — по входящим connections
            if (inferredPoolId == null)
            {
                var incoming = map.Connections.Where(c => c.ToStepId == orphan.Id);
                foreach (var conn in incoming)
                {
                    if (elementById.TryGetValue(conn.FromStepId, out var source) &&
                        source.GroupId != null && poolIds.Contains(source.GroupId.Value))
                    {
                        inferredPoolId = source.GroupId;
                        break;
                    }
                }
            }

            // An orphan with no link to a pooled element keeps a null GroupId and is left as it is
            // for the later passes.
            if (inferredPoolId != null)
            {
                orphan.GroupId = inferredPoolId.Value;
                _logger.LogInformation(
                    "Orphan '{Name}' ({Type}) → пул {PoolId}",
                    orphan.Name, orphan.Type, inferredPoolId.Value);
            }
        }
    }

    // ==========================================================================
    // Фаза 2: конвертация sequence flow между пулами в messageflow
    // ==========================================================================

    private void ConvertCrossPoolSequenceFlows(ProcessMapDto map, List<ProcessStepDto> pools)
    {
        var poolIds = pools.Select(p => Guid.Parse(p.Id)).ToHashSet();
        var elementById = map.Steps
            .Where(s => !PoolTypes.Contains(s.Type))
            .ToDictionary(s => s.Id);

        var converted = 0;

        // Connectors touching a pool step itself are skipped because pools are not in elementById.
        // The test compares any two different non-null GroupIds, and the connector is changed in
        // place, keeping its Id and Condition.
        foreach (var conn in map.Connections)
        {
            if (!SequenceFlowTypes.Contains(conn.Type))
                continue;
            if (!elementById.TryGetValue(conn.FromStepId, out var from) ||
                !elementById.TryGetValue(conn.ToStepId, out var to))
                continue;
            if (from.GroupId == null || to.GroupId == null)
                continue;
            if (from.GroupId.Value == to.GroupId.Value)
                continue;

            // Элементы в разных пулах соединены sequence flow — конвертируем в messageFlow
            conn.Type = "message";
            converted++;
            _logger.LogDebug(
                "Кросс-пул коннектор '{Condition}' ({From} → {To}) конвертирован в messageFlow",
                conn.Condition ?? conn.Id, conn.FromStepId, conn.ToStepId);
        }

        if (converted > 0)
        {
            _logger.LogInformation("Конвертировано {Count} кросс-пул sequence flow в messageFlow", converted);
        }
    }

    // ==========================================================================
    // Фаза 3: дедупликация коннекторов
    // ==========================================================================

    private void DeduplicateConnections(ProcessMapDto map)
    {
        var original = map.Connections.Count;
        var seen = new HashSet<string>();
        var unique = new List<ProcessConnectionDto>();

        foreach (var conn in map.Connections)
        {
            // The key ignores Id and Condition, so two conditional flows between the same pair
            // with different conditions collapse into the first one; survivors keep their order.
            var key = $"{conn.FromStepId}|{conn.ToStepId}|{conn.Type}";
            if (!seen.Add(key))
            {
                _logger.LogDebug("Удалён дубликат: {From} → {To} ({Type})",
                    conn.FromStepId, conn.ToStepId, conn.Type);
                continue;
            }
            unique.Add(conn);
        }

        // The list is rewritten only when something was dropped, and the same list instance is
        // kept.
        if (unique.Count < original)
        {
            map.Connections.Clear();
            map.Connections.AddRange(unique);
            _logger.LogInformation("Удалено {Count} дубликатов коннекторов", original - unique.Count);
        }
    }

    // ==========================================================================
    // Фаза 4: удаление висячих узлов (без connections)
    // ==========================================================================

    private void RemoveDanglingNodes(ProcessMapDto map, List<ProcessStepDto> pools)
    {
        // A step counts as connected if it is either end of any connector of any type, message
        // flows included; pools are matched by their Id string here.
        var poolIdSet = pools.Select(p => p.Id).ToHashSet();
        var connectedIds = map.Connections.SelectMany(conn => new[] { conn.FromStepId, conn.ToStepId }).ToHashSet();

        // Pools, data elements and steps that BpmnFlowTopologyAnalyzer.IsTaskType accepts are kept
        // even when unconnected.
        var danglingNodes = map.Steps
            .Where(step => !poolIdSet.Contains(step.Id) && !DataElementTypes.Contains(step.Type) &&
                           !BpmnFlowTopologyAnalyzer.IsTaskType(step.Type) && !connectedIds.Contains(step.Id))
            .ToList();

        foreach (var node in danglingNodes)
        {
            map.Steps.Remove(node);
            _logger.LogInformation("Удалён висячий узел '{Name}' ({Type})", node.Name, node.Type);
        }
    }

    // ==========================================================================
    // Фаза 5: вставка merge/split гейтов для задач с множественными коннекторами
    // ==========================================================================

    private void NormalizeTaskConnectors(ProcessMapDto map)
    {
        // Candidates are all non-pool, non-gateway, non-data steps, so events are processed too.
        // The Id snapshot is taken before any gateway is added, so inserted gateways are never
        // revisited.
        var taskIds = map.Steps
            .Where(step => !PoolTypes.Contains(step.Type) && !GatewayTypes.Contains(step.Type) &&
                           !DataElementTypes.Contains(step.Type))
            .Select(step => step.Id)
            .ToList();

        foreach (var elementId in taskIds)
        {
            // Looked up again by Id in the current Steps list; this pass removes no steps, so
            // First finds it.
            var element = map.Steps.First(step => step.Id == elementId);
            bool isStart = element.Type.StartsWith("startEvent", StringComparison.OrdinalIgnoreCase);
            bool isEnd = element.Type.StartsWith("endEvent", StringComparison.OrdinalIgnoreCase);

            // Counts come from the current connectors, which earlier iterations may have rewired.
            // Both lists are built before either insertion, and a merge only adds a flow into the
            // element, so the outgoing list stays accurate.
            var incomingFlows = map.Connections
                .Where(conn => conn.ToStepId == elementId && IsCountableFlow(conn.Type))
                .ToList();
            var outgoingFlows = map.Connections
                .Where(conn => conn.FromStepId == elementId && IsCountableFlow(conn.Type))
                .ToList();

            // Start events never get a merge and end events never get a split. StartsWith also
            // matches any type whose name begins with these prefixes.
            if (!isStart && incomingFlows.Count > 1)
            {
                // Example: task T has three incoming normal flows from A, B and C, so gateway G is
                // created. The three flows now end at G, and one new normal flow G → T is added,
                // leaving T with one incoming flow.
                InsertMergeGateway(map, element, incomingFlows);
            }

            if (!isEnd && outgoingFlows.Count > 1)
            {
                InsertSplitGateway(map, element, outgoingFlows);
            }
        }
    }

    private void InsertMergeGateway(ProcessMapDto map, ProcessStepDto task, List<ProcessConnectionDto> incomingFlows)
    {
        // The gateway takes the task's GroupId so that it lands in the same pool.
        var gatewayId = Guid.NewGuid().ToString();

        var merge = new ProcessStepDto
        {
            Id = gatewayId,
            Name = string.Empty,
            Description = "Merge-шлюз для '" + task.Name + "'",
            Type = "gateway_xor",
            GroupId = task.GroupId,
            Properties = new Dictionary<string, object>
            {
                ["auto_generated"] = true,
                ["gateway_role"] = "merge"
            }
        };
        map.Steps.Add(merge);

        // Existing connector objects are retargeted rather than replaced, so their Id, Type and
        // Condition are kept.
        foreach (var flow in incomingFlows)
        {
            flow.ToStepId = gatewayId;
        }

        map.Connections.Add(new ProcessConnectionDto
        {
            Id = Guid.NewGuid().ToString(),
            FromStepId = gatewayId,
            ToStepId = task.Id,
            Type = "normal"
        });

        _logger.LogInformation("Merge-шлюз для '{TaskName}': {Count} входящих → 1", task.Name, incomingFlows.Count);
    }

    private void InsertSplitGateway(ProcessMapDto map, ProcessStepDto task, List<ProcessConnectionDto> outgoingFlows)
    {
        var gatewayId = Guid.NewGuid().ToString();

        var split = new ProcessStepDto
        {
            Id = gatewayId,
            Name = string.Empty,
            Description = "Split-шлюз для '" + task.Name + "'",
            Type = "gateway_xor",
            GroupId = task.GroupId,
            Properties = new Dictionary<string, object>
            {
                ["auto_generated"] = true,
                ["gateway_role"] = "split"
            }
        };
        map.Steps.Add(split);

        // Only the source is rewired, so conditional outgoing flows stay conditional, now leaving
        // the gateway instead of the task.
        foreach (var flow in outgoingFlows)
        {
            flow.FromStepId = gatewayId;
        }

        // The single link from the task to its split gateway is always a plain normal flow.
        map.Connections.Add(new ProcessConnectionDto
        {
            Id = Guid.NewGuid().ToString(),
            FromStepId = task.Id,
            ToStepId = gatewayId,
            Type = "normal"
        });

        _logger.LogInformation("Split-шлюз для '{TaskName}': 1 → {Count} исходящих", task.Name, outgoingFlows.Count);
    }

    /// <summary>
    /// Message, data and any other connector types never count toward a merge or split.
    /// </summary>
    private static bool IsCountableFlow(string connectionType) =>
        SequenceFlowTypes.Contains(connectionType);
}
