namespace WelveLia.Domain.TaskRecorder.Entities;

/// <summary>
/// The data model a recorder records its data in; Provider names the data model provider.
/// </summary>
public class TaskRecorderDataModel
{
    public int Id { get; set; }
    public string Provider { get; set; } = string.Empty;
}
