/*
 * Turns a diagram graph extracted by the vision step (pool, lanes, nodes, edges) into a
 * ProcessMapDto whose ids are Guids hashed from the source file name plus each element's kind and
 * id, so rerunning on the same file and graph gives the same ids. Assemble first fills lookup
 * tables from lane and node ids to Guids. It then emits one step for the pool, one per lane in
 * Order, and one per node grouped under its lane or the pool. Last come the connections between
 * known nodes. Node types pass through an alias table, with blank or unknown types becoming
 * "task"; edge types fold into four names.
 */
using System.Security.Cryptography;
using System.Text;
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Infrastructure.Ai.Services.DiagramExtraction;

/// <summary>
/// Преобразует типизированный граф схемы в ProcessMapDto с детерминированными Guid —
/// одинаковые документ и вход всегда дают одинаковый результат (идемпотентность).
/// </summary>
public sealed class DiagramMapAssembler
{
    /// <summary>
    /// Lanes, Nodes and Edges are enumerated without null checks. Ids that differ only in case
    /// share one Guid, because both dictionaries ignore case, so such nodes emit steps with the
    /// same Id.
    /// </summary>
    public ProcessMapDto Assemble(VisionDiagramResult diagram, string sourceFileName, long sourceDocumentId)
    {
        // Детерминированные Guid по ключу источника.
        var mapId = DeterministicGuid($"{sourceFileName}|pool|{diagram.PoolTitle}");
        // A node's LaneId is looked up in this table with the same case-insensitive comparer, so
        // "L1" and "l1" name one lane.
        var laneIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var lane in diagram.Lanes)
            laneIds[lane.Id] = DeterministicGuid($"{sourceFileName}|lane|{lane.Id}");
        var nodeIds = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in diagram.Nodes)
            nodeIds[node.Id] = DeterministicGuid($"{sourceFileName}|node|{node.Id}");

        // Steps go out as the pool, then the lanes, then the nodes. The pool step's Guid is mapId,
        // which is also the map Id and the fallback group for lanes and nodes.
        var steps = new List<ProcessStepDto>();

        // Pool → горизонтальная дорожка.
        steps.Add(MakeStep(mapId, null, "horizontalRoad", diagram.PoolTitle ?? "Процесс"));

        // Lanes → горизонтальные дорожки внутри пула.
        foreach (var lane in diagram.Lanes.OrderBy(l => l.Order))
            steps.Add(MakeStep(
                laneIds[lane.Id], mapId, "horizontalRoad",
                lane.Title));

        // Nodes keep their input order. Each one is grouped under its lane, or under the pool when
        // it has no lane.
        foreach (var node in diagram.Nodes)
        {
            // Lookup ignores case and surrounding spaces, e.g. " ExclusiveGateway" becomes
            // "gateway_xor", and "foo" becomes "task".
            var type = NormalizeType(node.Type);
            // A node with no LaneId, or one naming a lane that was not listed, sits directly under
            // the pool step.
            var groupId = node.LaneId != null && laneIds.TryGetValue(node.LaneId, out var g) ? g : mapId;
            Dictionary<string, object>? properties = null;
            // Only boundary types whose HostId resolves to a listed node get related_step_id. It
            // holds the host's Guid string, which equals that host step's Id.
            if (IsBoundary(type) && node.HostId != null && nodeIds.TryGetValue(node.HostId, out var hostId))
                properties = new Dictionary<string, object> { ["related_step_id"] = hostId.ToString() };
            if (!string.IsNullOrWhiteSpace(node.Marker))
            {
                // Properties stay null unless a boundary host or a non-blank marker needs them.
                properties ??= new Dictionary<string, object>();
                properties["control_code"] = node.Marker;
            }
            // The indexer cannot miss here, since every node id was added to nodeIds above.
            steps.Add(MakeStep(nodeIds[node.Id], groupId, type, node.Label, properties));
        }

        var connections = new List<ProcessConnectionDto>();
        foreach (var edge in diagram.Edges)
        {
            // Edges whose endpoints are not listed nodes are dropped without notice.
            if (!nodeIds.TryGetValue(edge.From, out var from) || !nodeIds.TryGetValue(edge.To, out var to))
                continue;
            // This drops self-loops, and also edges whose two ids differ only in case, since those
            // map to one Guid.
            if (from == to)
                continue;
            // The edge key includes both endpoints, so two edges sharing an Id but joining
            // different nodes still get distinct Guids. Condition takes the label whatever the
            // edge type.
            connections.Add(new ProcessConnectionDto
            {
                Id = DeterministicGuid($"{sourceFileName}|edge|{edge.Id}|{edge.From}|{edge.To}").ToString(),
                FromStepId = from.ToString(),
                ToStepId = to.ToString(),
                Type = NormalizeConnectionTypeName(edge.Type),
                Condition = edge.Label
            });
        }

        // Name falls back to the file name, while the pool step falls back to a fixed label.
        // Confidence and Language are constants.
        return new ProcessMapDto
        {
            Id = mapId.ToString(),
            Name = diagram.PoolTitle ?? sourceFileName,
            Notation = "bpmn",
            Steps = steps,
            Connections = connections,
            SourceFileName = sourceFileName,
            SourceDocumentId = sourceDocumentId,
            Confidence = 1.0f,
            Language = "ru"
        };
    }

    /// <summary>
    /// Keys are matched case-insensitively and map many spellings to one canonical type, e.g.
    /// "gateway", "exclusivegateway" and "gateway_xor" all give "gateway_xor".
    /// </summary>
    private static readonly Dictionary<string, string> NodeTypeAliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["task"] = "task",
            ["usertask"] = "userTask",
            ["servicetask"] = "serviceTask",
            ["manualtask"] = "manualTask",
            ["businessruletask"] = "businessRuleTask",
            ["scripttask"] = "scriptTask",
            ["subprocess"] = "sub_process",
            ["sub_process"] = "sub_process",
            ["sub_process_collapsed"] = "sub_process_collapsed",
            ["collapsedsubprocess"] = "sub_process_collapsed",
            ["callactivity"] = "callActivity",
            ["gateway"] = "gateway_xor",
            ["gateway_xor"] = "gateway_xor",
            ["exclusivegateway"] = "gateway_xor",
            ["gateway_or"] = "gateway_or",
            ["inclusivegateway"] = "gateway_or",
            ["gateway_parallel"] = "gateway_parallel",
            ["parallelgateway"] = "gateway_parallel",
            ["gateway_eventbased"] = "gateway_eventbased",
            ["gateway_complex"] = "gateway_complex",
            ["start"] = "start_event_none",
            ["start_event_none"] = "start_event_none",
            ["start_event_message"] = "start_event_message",
            ["start_event_timer"] = "start_event_timer",
            ["start_event_signal"] = "start_event_signal",
            ["start_event_condition"] = "start_event_condition",
            ["end"] = "end_event_none",
            ["end_event_none"] = "end_event_none",
            ["end_event_message"] = "end_event_message",
            ["end_event_terminate"] = "end_event_terminate",
            ["end_event_error"] = "end_event_error",
            ["intermediate_event_catch_none"] = "intermediate_event_catch_none",
            ["intermediate_event_catch_message"] = "intermediate_event_catch_message",
            ["intermediate_event_catch_timer"] = "intermediate_event_catch_timer",
            ["intermediate_event_catch_link"] = "intermediate_event_catch_link",
            ["intermediate_event_throw_message"] = "intermediate_event_throw_message",
            ["intermediate_event_throw_signal"] = "intermediate_event_throw_signal",
            ["intermediate_event_throw_link"] = "intermediate_event_throw_link",
            ["boundary_event_none"] = "boundary_event_none",
            ["boundary_event_message"] = "boundary_event_message",
            ["boundary_event_timer"] = "boundary_event_timer",
            ["boundary_event_error"] = "boundary_event_error",
            ["boundary_non_interrupting_event_message"] = "boundary_non_interrupting_event_message",
            ["boundary_non_interrupting_event_timer"] = "boundary_non_interrupting_event_timer",
            ["boundary_non_interrupting_event_signal"] = "boundary_non_interrupting_event_signal",
            ["boundary_non_interrupting_event_condition"] = "boundary_non_interrupting_event_condition",
            ["dataobject"] = "dataObject",
            ["datastorage"] = "dataStorage",
            ["datastore"] = "dataStorage",
        };

    /// <summary>
    /// GroupId is null only for the pool step; every other step points at the pool or a lane Guid.
    /// </summary>
    private static ProcessStepDto MakeStep(Guid id, Guid? groupId, string type, string label,
        Dictionary<string, object>? properties = null) =>
        new() { Id = id.ToString(), Name = label, Type = type, GroupId = groupId, Properties = properties };

    private static string NormalizeType(string? rawType)
    {
        if (string.IsNullOrWhiteSpace(rawType))
            return "task";
        return NodeTypeAliases.TryGetValue(rawType.Trim(), out var type)
            ? type
            : "task";
    }

    /// <summary>
    /// It is checked on the normalized type, and every boundary alias value starts with "boundary".
    /// </summary>
    private static bool IsBoundary(string type) =>
        type.StartsWith("boundary", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null becomes empty and then "normal"; " Message " gives "message".
    /// </summary>
    private static string NormalizeConnectionTypeName(string? type) => (type ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "message" => "message",
        "association" => "association",
        "data" => "data",
        _ => "normal",
    };

    /// <summary>
    /// MD5 yields exactly the 16 bytes the Guid(byte[]) constructor needs. The key is hashed as
    /// UTF-8, so equal keys always give equal Guids.
    /// </summary>
    private static Guid DeterministicGuid(string input)
    {
        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
        return new Guid(hash);
    }
}
