using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;

// ReSharper disable once CheckNamespace
namespace WelveLia.Domain.TaskRecorder.Interfaces;

/// <summary>
/// EventRating has only a getter here, so code that works through this interface cannot set it.
/// </summary>
public interface ITaskRecorderLogEvent
{
    Guid Id { get; set; }

    string Type { get; set; }
    int EventId { get; set; }
    DateTime EventTime { get; set; }
    string Info { get; set; }
    string TargetName { get; set; }
    string EventMask { get; set; }
    string ProcessName { get; set; }

    Guid? MarkedEventNodeId { get; set; }

    Guid SourceLogId { get; set; }

    bool IsMatching { get; set; }
    bool IsHidden { get; set; }
    bool IsOptional { get; set; }

    EventRatingType EventRating { get; }

    // tree link: the node this event sits under
    Guid? ParentId { get; set; }
    // the node the event is marked into
    Guid? TaskEventId { get; }
    DateTime RecordDate { get; }
}

public interface ITaskRecorderStartLogEvent : ITaskRecorderLogEvent;
public interface ITaskRecorderEndLogEvent : ITaskRecorderLogEvent;
public interface ITaskRecorderSimpleEvent : ITaskRecorderLogEvent;

/// <summary>
/// Ids sit beside navigations (ActionId/Action, ActionTemplateId/ActionTemplate, EventId/Event),
/// and each pair must refer to the same record.
/// </summary>
public interface ITaskRecorderLogNode
{
    Guid Id { get; set; }

    LogNodeType NodeType { get; set; }

    Guid? ActionId { get; set; }
    TaskRecorderProjectAction Action { get; set; }

    TaskRecorderProjectActionTemplate ActionTemplate { get; set; }
    Guid? ActionTemplateId { get; set; }

    Guid? StartTaskEventId { get; set; }
    Guid? EndTaskEventId { get; set; }

    int? SecondsCost { get; set; }

    Guid? EventId { get; set; }
    /// <summary>
    /// EventTime and SourceLogId below copy this event's values, so they must be refreshed whenever
    /// Event changes.
    /// </summary>
    ITaskRecorderLogEvent Event { get; set; }

    /// <summary>
    /// Для ускорения сортировки подгружаем сюда данные события 
    /// </summary>
    DateTime EventTime { get; set; }

    /// <summary>
    /// Для ускорения сортировки подгружаем сюда данные события 
    /// </summary>
    Guid SourceLogId { get; set; }

    // tree links between nodes of one log: parent node and the neighbours under the same parent
    Guid? ParentId { get; set; }
    Guid? Next { get; set; }
    Guid? Previous { get; set; }
}

/// <summary>
/// TNode and TEvent have no constraints, so implementations are not required to use the node and
/// event interfaces above.
/// </summary>
public interface ITaskRecorderLog<TNode, TEvent>  
{
    Guid Id { get; set; }

    ICollection<TNode> Nodes { get; set; }
    ICollection<TEvent> LogEvents { get; set; }

    DateTime CreatedAt { get; set; }

    // Стоимость всех событий.
    // сюда же включено время простоя между событиями
    TimeSpan LogDuration { get; set; }

    ICollection<TaskRecorder.Entities.TaskRecorder> Recorders { get; set; }

    /// <summary>
    /// This id is a nullable int, unlike the Guid ids elsewhere in these interfaces.
    /// </summary>
    int? SourceRecordId { get; set; }
}
