namespace WelveLia.Application.DTOs.AiWizard;

/// <summary>
/// An abstract process graph (steps and the connections between them) that layout turns into a map.
/// </summary>
public class ProcessMapDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Notation { get; set; } = "bpmn";
    public List<ProcessStepDto> Steps { get; set; } = [];
    public List<ProcessConnectionDto> Connections { get; set; } = [];
    public string? Language { get; set; }
    public float Confidence { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>Free JSON about the graph's origin.</summary>
    public string? Metadata { get; set; }
    public string? SourceFileName { get; set; }
    public long? SourceDocumentId { get; set; }
    public bool RequireVerifiedLayout { get; set; }
    /// <summary>The laid-out map; null until layout has run.</summary>
    public WelveLia.Application.DTOs.ProcessModeling.Map.MapDto? ImplementationMap { get; set; }
    public List<string> Tags { get; set; } = [];
}

public class ProcessStepDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>Responsible system or role named by the source, for generated BPMN steps.</summary>
    public string? Responsible { get; set; }

    /// <summary>The pool or lane the step belongs to.</summary>
    public Guid? GroupId { get; set; }

    /// <summary>Null when the layout places the step; a size of zero or less takes the notation's default.</summary>
    public ProcessStepPositionDto? Position { get; set; }
    public Dictionary<string, object>? Properties { get; set; }
}

public class ProcessStepPositionDto
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

public class ProcessConnectionDto
{
    public string Id { get; set; } = string.Empty;
    public string FromStepId { get; set; } = string.Empty;
    public string ToStepId { get; set; } = string.Empty;
    public string Type { get; set; } = "normal";
    public string? Condition { get; set; }
}
