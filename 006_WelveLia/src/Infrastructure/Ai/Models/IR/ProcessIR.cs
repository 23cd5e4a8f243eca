namespace WelveLia.Infrastructure.Ai.Models.IR;

/// <summary>Intermediate graph of one process, filled by the parsers, fixed by IRVerifier, mapped by IRToBpmnMapper.</summary>
public class ProcessIR
{
    public string ProcessName { get; set; } = string.Empty;
    public string? ProcessDescription { get; set; }
    public string? SourceBoundaryId { get; set; }
    public List<IRNode> Nodes { get; set; } = new();
    public List<IREdge> Edges { get; set; } = new();
    public List<IRRole> Roles { get; set; } = new();
    public List<IRDataObject> DataObjects { get; set; } = new();
    public ProcessIRMetrics Metrics { get; set; } = new();
}

public class IRNode
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public IRNodeType Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? ShortRef { get; set; }
    public string? StepNumber { get; set; }
    public GatewayKind? GatewayKind { get; set; }
    public string? EventSubType { get; set; }
    public string? ResponsibleRoleId { get; set; }
    public ExtractionSource Source { get; set; }
    public float Confidence { get; set; }
    public List<string> FragmentIds { get; set; } = new();
}

public class IREdge
{
    public string FromNodeId { get; set; } = string.Empty;
    public string? ToNodeId { get; set; }
    public string? Condition { get; set; }
    public string? UnresolvedTargetRef { get; set; }
    public ExtractionSource Source { get; set; }
    public float Confidence { get; set; }
}

public class IRRole
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string RoleType { get; set; } = "role";
    public ExtractionSource Source { get; set; }
    public float Confidence { get; set; }
    public List<string> FragmentIds { get; set; } = new();
}

public class IRDataObject
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string DataType { get; set; } = "data_object";
    /// <summary>Step id → "input"/"output"; the first relation per step is kept.</summary>
    public Dictionary<string, string> StepRelations { get; set; } = new();
    public ExtractionSource Source { get; set; }
    public float Confidence { get; set; }
}

public class ProcessIRMetrics
{
    public float CompletenessScore { get; set; }
    public float ConnectivityScore { get; set; }
    public float ParserCoverage { get; set; }
    public int WarningsCount { get; set; }
    public List<string> Warnings { get; set; } = new();
}
