namespace WelveLia.Domain.TaskRecorder.Entities;

/// <summary>
/// Per-log settings: the catalog (data set and its column) that auto-classification takes action names from.
/// </summary>
public class TaskRecorderProjectLogSettings
{
    public Guid Id { get; set; }
    public Guid? DataSetIdActionsCatalog { get; set; }
    public Guid? DataSetFieldFromCatalogId { get; set; }
}

/// <summary>
/// The UI element an event targeted, with its XPath entries (outermost first).
/// </summary>
public class TaskRecorderEventTargetNode
{
    public Guid Id { get; set; }
    public List<TaskRecorderEventXPathEntry> XPath { get; set; } = [];
}

public class TaskRecorderEventXPathEntry
{
    public Guid Id { get; set; }
    public string? KeyValue { get; set; }
}
