using System.Text.Json;
using TaskRecorder.Shared.Models.ViewModels;

namespace TaskRecorder.Shared.Models;

/// <summary>
/// Pairs a key with a flag that says whether it was sent.
/// </summary>
public class ClientsCollectionModel
{
    public string Key { get; set; }
    public bool Sent { get; set; }
}

// Класс для хранения структуры
public class TaskRecord
{
    // ID серии задач
    public int? TaskRecordSeriesId { get; set; }

    // Время начала записи задачи
    public DateTime StartTime { get; set; }

    // Время окончания записи задачи
    public DateTime EndTime { get; set; }

    //Id клиента\СА  
    public int? RecorderId { get; set; }

    /// <summary>
    /// Both synchronisation fields are nullable and stay null unless set.
    /// </summary>
    public Guid? SynchronisationId { get; set; }

    public TimeSpan? SynchronisationTimeCompensation { get; set; }

    // Клиент
    public List<MetadataDimensional> RecordMetadata { get; set; }

    /// <summary>
    /// May be null, not just empty, so callers must check before iterating.
    /// </summary>
    public ICollection<UserEventViewModel>? UserEvents { get; set; }
}
