/*
 * Defines the string ids of diagram notation elements as public nested classes of constants, and
 * derives from them the lookup tables and element sets that the rest of the program queries.
 * Frozen dictionaries map element ids to the markers they allow, markers to the markers they
 * conflict with, and ids to Russian display labels. The category sets are read from the nested
 * classes by reflection and cached in Lazy fields, so a new const in a nested class joins its
 * category set with no further edits. The combined sets reuse the per-category lazies, and
 * GetTypeAndSubTypeElements and IsResizable answer by testing membership in them.
 */
using System.Collections.Frozen;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;

namespace WelveLia.Shared.Constants.NotationElements;

public static class BpmnElements
{
    /// <summary>
    /// Element id for a plain text node. It belongs to no nested class, so it is absent from
    /// AllElements and every reflected set, and appears only as a key of DISPLAY_NAME_BY_NAME.
    /// </summary>
    public const string INPUT = "input";

    /// <summary>
    /// The marker arrays below are shared by reference among several ELEMENT_MARKERS keys, so
    /// editing one array changes the allowed markers of every element that points to it. They must
    /// stay declared above ELEMENT_MARKERS: static field initializers run in textual order, and an
    /// array declared later would still be null when the dictionary is built.
    /// </summary>
    private static readonly NotationElementMarkerType[] TASK_MARKERS = [
        NotationElementMarkerType.ParallelMultiInstance,
        NotationElementMarkerType.SequentialMultiInstance,
        NotationElementMarkerType.Loop,
        NotationElementMarkerType.Compensation,
    ];

    /// <summary>
    /// Sub-process markers are the task markers plus AdHoc, placed before Compensation.
    /// </summary>
    private static readonly NotationElementMarkerType[] SUB_PROCESS_MARKERS = [
        NotationElementMarkerType.ParallelMultiInstance,
        NotationElementMarkerType.SequentialMultiInstance,
        NotationElementMarkerType.Loop,
        NotationElementMarkerType.AdHoc,
        NotationElementMarkerType.Compensation,
    ];

    /// <summary>
    /// Call activities allow only the three repetition markers, which MARKERS_CONFLICTS makes
    /// mutually exclusive.
    /// </summary>
    private static readonly NotationElementMarkerType[] CALL_ACTIVITY_MARKERS = [
        NotationElementMarkerType.ParallelMultiInstance,
        NotationElementMarkerType.SequentialMultiInstance,
        NotationElementMarkerType.Loop
    ];

    /// <summary>
    /// Union keeps first-seen order and drops duplicates, giving ParallelMultiInstance,
    /// SequentialMultiInstance, Loop, Compensation. It reads CALL_ACTIVITY_MARKERS during static
    /// initialization, so that field has to stay declared above this one; if it were below, Union
    /// would receive null and throw, failing the whole type initializer.
    /// </summary>
    private static readonly NotationElementMarkerType[] TRANSACTION_MARKERS = CALL_ACTIVITY_MARKERS.Union([
        NotationElementMarkerType.Compensation
    ]).ToArray();

    /// <summary>
    /// Shared by data object, input data and output data. Data storage has no ELEMENT_MARKERS
    /// entry, so it takes no markers.
    /// </summary>
    private static readonly NotationElementMarkerType[] DATA_MARKERS = [
        NotationElementMarkerType.Collection
    ];

    /// <summary>
    /// Shared by all three pool kinds.
    /// </summary>
    private static readonly NotationElementMarkerType[] POOL_MARKERS = [
        NotationElementMarkerType.MultiplicityParticipants
    ];

    /// <summary>
    /// Maps an element id to the markers it may carry, and its 18 keys are exactly what
    /// CanHaveMarkers returns. Events, gateways, group, data storage and the event sub-process have
    /// no entry, so callers need TryGetValue or ContainsKey, because the indexer throws
    /// KeyNotFoundException for them. A duplicated key would make the dictionary initializer throw
    /// during type initialization.
    /// </summary>
    public static readonly FrozenDictionary<string, NotationElementMarkerType[]> ELEMENT_MARKERS = new Dictionary<string, NotationElementMarkerType[]>
    {
        { Tasks.TASK, TASK_MARKERS },
        { Tasks.SERVISE_TASK, TASK_MARKERS },
        { Tasks.MANUAL_TASK, TASK_MARKERS },
        { Tasks.BUSINESS_RULE_TASK, TASK_MARKERS },
        { Tasks.SCRIPT_TASK, TASK_MARKERS },
        { Tasks.USER_TASK, TASK_MARKERS },
        { Tasks.SENDING_MESSAGE_ACTIVITY, TASK_MARKERS },
        { Tasks.RECEIVING_MESSAGE_ACTIVITY, TASK_MARKERS },

        { SubProcesses.SUB_PROCESS, SUB_PROCESS_MARKERS },
        { SubProcesses.SUB_PROCESS_COLLAPSED, SUB_PROCESS_MARKERS },

        { SubProcesses.CALL_ACTIVITY, CALL_ACTIVITY_MARKERS },

        { SubProcesses.TRANSACTION, TRANSACTION_MARKERS },

        { Artefacts.DATA_OBJECT, DATA_MARKERS },
        { Artefacts.INPUT_DATA, DATA_MARKERS },
        { Artefacts.OUTPUT_DATA, DATA_MARKERS },

        { Pools.HORIZONTAL_POOL, POOL_MARKERS },
        { Pools.VERTICAL_POOL, POOL_MARKERS },
        { Pools.EMPTY_POOL, POOL_MARKERS },
    }.ToFrozenDictionary();

    /// <summary>
    /// Has no entries, so every lookup misses: TryGetValue returns false and the indexer throws.
    /// </summary>
    public static readonly FrozenDictionary<string, NotationElementMarkerType[]> DEFAULT_ELEMENT_MARKERS = new Dictionary<string, NotationElementMarkerType[]>
    {
    }.ToFrozenDictionary();

    /// <summary>
    /// A symmetric exclusion table: each repetition marker lists the other two, so at most one of
    /// ParallelMultiInstance, SequentialMultiInstance and Loop applies at a time. For example, Loop
    /// maps to both multi-instance markers, which are the ones it excludes. AdHoc, Compensation,
    /// Collection and MultiplicityParticipants have no entry, so a lookup for them misses and they
    /// conflict with nothing.
    /// </summary>
    public static readonly FrozenDictionary<NotationElementMarkerType, NotationElementMarkerType[]> MARKERS_CONFLICTS = new Dictionary<NotationElementMarkerType, NotationElementMarkerType[]>
    {
        { NotationElementMarkerType.ParallelMultiInstance, [NotationElementMarkerType.SequentialMultiInstance, NotationElementMarkerType.Loop] },
        { NotationElementMarkerType.SequentialMultiInstance, [NotationElementMarkerType.ParallelMultiInstance, NotationElementMarkerType.Loop] },
        { NotationElementMarkerType.Loop, [NotationElementMarkerType.SequentialMultiInstance, NotationElementMarkerType.ParallelMultiInstance] }
    }.ToFrozenDictionary();

    /// <summary>
    /// Display label for each element id, read by key. It covers gateway_parallel_event and input,
    /// which AllElements omits, and none of the Other ids. A missing id throws on the indexer, and
    /// a duplicated key throws while the type initializes.
    /// </summary>
    public static readonly FrozenDictionary<string, string> DISPLAY_NAME_BY_NAME = new Dictionary<string, string>
    {
        { StartEvent.NONE, "Стартовое событие" },
        { StartEvent.MESSAGE, "Стартовое событие - сообщение" },
        { StartEvent.TIMER, "Стартовое событие - таймер" },
        { StartEvent.CONDITION, "Стартовое событие - условие" },
        { StartEvent.SIGNAL, "Стартовое событие - сигнал" },
        { StartEvent.COMPLEX, "Стартовое событие - множественное" },
        { StartEvent.PARALLEL_COMPLEX, "Стартовое событие - параллельное множественное" },
        { StartInterruptingEvent.MESSAGE, "Прерывающее стартовое событие - сообщение" },
        { StartInterruptingEvent.TIMER, "Прерывающее стартовое событие - таймер" },
        { StartInterruptingEvent.ESCALATION, "Прерывающее стартовое событие - эскалация" },
        { StartInterruptingEvent.CONDITION, "Прерывающее стартовое событие - условие" },
        { StartInterruptingEvent.ERROR, "Прерывающее стартовое событие - ошибка" },
        { StartInterruptingEvent.COMPENSATION, "Прерывающее стартовое событие - компенсация" },
        { StartInterruptingEvent.SIGNAL, "Прерывающее стартовое событие - сигнал" },
        { StartInterruptingEvent.COMPLEX, "Прерывающее стартовое событие - множественное" },
        { StartInterruptingEvent.PARALLEL_COMPLEX, "Прерывающее стартовое событие - параллельное множественное" },
        { StartNonInterruptingEvent.MESSAGE, "Непрерывающее стартовое событие - сообщение" },
        { StartNonInterruptingEvent.TIMER, "Непрерывающее стартовое событие - таймер" },
        { StartNonInterruptingEvent.CONDITION, "Непрерывающее стартовое событие - условие" },
        { StartNonInterruptingEvent.SIGNAL, "Непрерывающее стартовое событие - сигнал" },
        { StartNonInterruptingEvent.ESCALATION, "Непрерывающее стартовое событие - эскалация" },
        { StartNonInterruptingEvent.COMPLEX, "Непрерывающее стартовое событие - множественное" },
        { StartNonInterruptingEvent.PARALLEL_COMPLEX, "Непрерывающее стартовое событие - параллельное множественное" },
        { IntermediateEvent.CATCH_NONE, "Промежуточное событие" },
        { IntermediateEvent.CATCH_MESSAGE, "Промежуточное событие-обработчик - сообщение" },
        { IntermediateEvent.CATCH_TIMER, "Промежуточное событие-обработчик – таймер" },
        { IntermediateEvent.CATCH_CONDITION, "Промежуточное событие-обработчик – условие" },
        { IntermediateEvent.CATCH_SIGNAL, "Промежуточное событие-обработчик - сигнал" },
        { IntermediateEvent.CATCH_LINK, "Промежуточное событие-обработчик - ссылка" },
        { IntermediateEvent.CATCH_COMPLEX, "Промежуточное событие-обработчик - множественное" },
        { IntermediateEvent.CATCH_PARALLEL_COMPLEX, "Промежуточное событие-обработчик - параллельное множественное" },
        { IntermediateEvent.THROW_SIGNAL, "Промежуточное событие-инициатор - сигнал" },
        { IntermediateEvent.THROW_ESCALATION, "Промежуточное событие-инициатор - эскалация" },
        { IntermediateEvent.THROW_MESSAGE, "Промежуточное событие-инициатор - сообщение" },
        { IntermediateEvent.THROW_LINK, "Промежуточное событие-инициатор - ссылка" },
        { IntermediateEvent.THROW_COMPENSATION, "Промежуточное событие-инициатор - компенсация" },
        { IntermediateEvent.THROW_COMPLEX, "Промежуточное событие-инициатор - множественное" },
        { BoundaryEvent.NONE, "Прерывающее граничное событие" },
        { BoundaryEvent.MESSAGE, "Прерывающее граничное событие - сообщение" },
        { BoundaryEvent.TIMER, "Прерывающее граничное событие - таймер" },
        { BoundaryEvent.SIGNAL, "Прерывающее граничное событие - сигнал" },
        { BoundaryEvent.ERROR, "Прерывающее граничное событие - ошибка" },
        { BoundaryEvent.ESCALATION, "Прерывающее граничное событие - эскалация" },
        { BoundaryEvent.CANCEL, "Прерывающее граничное событие - отмена" },
        { BoundaryEvent.COMPENSATION, "Прерывающее граничное событие - компенсация" },
        { BoundaryEvent.COMPLEX, "Прерывающее граничное событие - множественное" },
        { BoundaryEvent.PARALLEL_COMPLEX, "Прерывающее граничное событие – параллельное множественное" },
        { BoundaryEvent.CONDITION, "Прерывающее граничное событие - условие" },
        { BoundaryNonInterruptingEvent.MESSAGE, "Непрерывающее граничное событие - сообщение" },
        { BoundaryNonInterruptingEvent.TIMER, "Непрерывающее граничное событие - таймер" },
        { BoundaryNonInterruptingEvent.CONDITION, "Непрерывающее граничное событие - условие" },
        { BoundaryNonInterruptingEvent.SIGNAL, "Непрерывающее граничное событие - сигнал" },
        { BoundaryNonInterruptingEvent.ESCALATION, "Непрерывающее граничное событие - эскалация" },
        { BoundaryNonInterruptingEvent.COMPLEX, "Непрерывающее граничное событие - множественное" },
        { BoundaryNonInterruptingEvent.PARALLEL_COMPLEX, "Непрерывающее граничное событие – параллельное множественное" },
        { EndEvents.NONE, "Конечное событие" },
        { EndEvents.MESSAGE, "Конечное событие - сообщение" },
        { EndEvents.SIGNAL, "Конечное событие - сигнал" },
        { EndEvents.ERROR, "Конечное событие - ошибка" },
        { EndEvents.COMPENSATION, "Конечное событие - компенсация" },
        { EndEvents.ESCALATION, "Конечное событие - эскалация" },
        { EndEvents.COMPLEX, "Конечное событие - множественное" },
        { EndEvents.CANCEL, "Конечное событие - отмена" },
        { EndEvents.TERMINATE, "Конечное событие - завершение" },
        { Tasks.TASK, "Задача" },
        { Tasks.SERVISE_TASK, "Сервисная задача" },
        { Tasks.MANUAL_TASK, "Ручная задача" },
        { Tasks.BUSINESS_RULE_TASK, "Бизнес-правило" },
        { Tasks.SCRIPT_TASK, "Сценарий" },
        { Tasks.USER_TASK, "Пользовательская задача" },
        { Tasks.SENDING_MESSAGE_ACTIVITY, "Отправка сообщения" },
        { Tasks.RECEIVING_MESSAGE_ACTIVITY, "Получение сообщения" },
        { SubProcesses.CALL_ACTIVITY, "Вызов" },
        { SubProcesses.TRANSACTION, "Транзакция" },
        { SubProcesses.SUB_PROCESS, "Подпроцесс - развернутый" },
        { SubProcesses.SUB_PROCESS_COLLAPSED, "Подпроцесс - свернутый" },
        { SubProcesses.EVENT_SUB_PROCESS, "Событийный подпроцесс" },
        { Gateway.XOR, "Эксклюзивный шлюз" },
        { Gateway.OR, "Неэксклюзивный шлюз" },
        { Gateway.PARALLEL, "Параллельный шлюз" },
        { Gateway.EVENTBASED, "Событийный шлюз" },
        { Gateway.COMPLEX, "Комплексный шлюз" },
        { Gateway.PARALLEL_EVENT, "Параллельный событийный шлюз" },
        { Pools.HORIZONTAL_POOL, "Горизонтальный пул" },
        { Pools.VERTICAL_POOL, "Вертикальный пул" },
        { Pools.EMPTY_POOL, "Пустой пул" },
        { Artefacts.GROUP, "Группа" },
        { Artefacts.DATA_OBJECT, "Объект данных" },
        { Artefacts.INPUT_DATA, "Входные данные" },
        { Artefacts.OUTPUT_DATA, "Выходные данные" },
        { Artefacts.DATA_STORAGE, "Хранилище данных" },
        { INPUT, "Текст" }
    }.ToFrozenDictionary();

    // свойства на основе имен классов
    public static readonly IReadOnlyCollection<string> CanHaveChildProcesses = [
        SubProcesses.SUB_PROCESS_COLLAPSED,
    ];

    /// <summary>
    /// Lists only call activities, kept apart from CanHaveChildProcesses, which lists only the
    /// collapsed sub-process.
    /// </summary>
    public static readonly IReadOnlyCollection<string> CanAttachReference = [
        SubProcesses.CALL_ACTIVITY,
    ];

    /// <summary>
    /// A fixed list, not derived from the nested classes. It omits the empty pool and the group,
    /// and AllContainerElements includes both, so the two sets answer different questions and must
    /// be edited separately.
    /// </summary>
    public static readonly IReadOnlyCollection<string> CanHaveInnerNodes = [
        SubProcesses.TRANSACTION,
        SubProcesses.EVENT_SUB_PROCESS,
        SubProcesses.SUB_PROCESS,
        Pools.VERTICAL_POOL,
        Pools.HORIZONTAL_POOL
    ];

    /// <summary>
    /// Empty and, unlike the frozen maps, a mutable Dictionary, so lookups find nothing unless some
    /// code adds entries at run time.
    /// </summary>
    public static readonly Dictionary<string, string[]> GetDefaultPropertyTemplate = new()
    {
    };

    /// <summary>
    /// Each of the three listed connection types gets the single property key system_probability,
    /// and any other ConnectionType has no entry. Every value is its own array, and the dictionary
    /// itself is mutable.
    /// </summary>
    public static readonly Dictionary<ConnectionType, string[]> GetDefaultConnectorPropertyTemplate = new()
    {
        {
            ConnectionType.Default,
            ["system_probability"]
        },
        {
            ConnectionType.ConditionalSequenceFlow,
            ["system_probability"]
        },
        {
            ConnectionType.DefaultSequenceFlow,
            ["system_probability"]
        }
    };

    /// <summary>
    /// GetConstantValues reads the nested classes below by reflection, so each must stay public and
    /// hold only public static string fields. A new const joins its category set on its own, while
    /// a public static field of another type would fail the string cast when the set is enumerated.
    /// </summary>
    public static class BoundaryEvent
    {
        public const string NONE = "boundary_event_none";
        public const string MESSAGE = "boundary_event_message";
        public const string TIMER = "boundary_event_timer";
        public const string CONDITION = "boundary_event_condition";
        public const string SIGNAL = "boundary_event_signal";
        public const string ERROR = "boundary_event_error";
        public const string COMPENSATION = "boundary_event_compensation";
        public const string COMPLEX = "boundary_event_complex";
        public const string PARALLEL_COMPLEX = "boundary_event_parallel_complex";
        public const string ESCALATION = "boundary_event_escalation";
        public const string CANCEL = "boundary_event_cancel";
    }

    public static class BoundaryNonInterruptingEvent
    {
        public const string MESSAGE = "boundary_non_interrupting_event_message";
        public const string TIMER = "boundary_non_interrupting_event_timer";
        public const string ESCALATION = "boundary_non_interrupting_event_escalation";
        public const string CONDITION = "boundary_non_interrupting_event_condition";
        public const string COMPLEX = "boundary_non_interrupting_event_complex";
        public const string PARALLEL_COMPLEX = "boundary_non_interrupting_event_parallel_complex";
        public const string SIGNAL = "boundary_non_interrupting_event_signal";
    }

    public static class EndEvents
    {
        public const string NONE = "end_event_none";
        public const string MESSAGE = "end_event_message";
        public const string SIGNAL = "end_event_signal";
        public const string ERROR = "end_event_error";
        public const string COMPENSATION = "end_event_compensation";
        public const string ESCALATION = "end_event_escalation";
        public const string COMPLEX = "end_event_complex";
        public const string CANCEL = "end_event_cancel";
        public const string TERMINATE = "end_event_terminate";
    }

    public static class Gateway
    {
        public const string XOR = "gateway_xor";
        public const string OR = "gateway_or";
        public const string PARALLEL = "gateway_parallel";
        public const string EVENTBASED = "gateway_eventbased";
        public const string COMPLEX = "gateway_complex";
        public const string PARALLEL_EVENT = "gateway_parallel_event";
    }

    public static class IntermediateEvent
    {
        public const string CATCH_NONE = "intermediate_event_catch_none";
        public const string CATCH_MESSAGE = "intermediate_event_catch_message";
        public const string CATCH_TIMER = "intermediate_event_catch_timer";
        public const string CATCH_CONDITION = "intermediate_event_catch_condition";
        public const string CATCH_SIGNAL = "intermediate_event_catch_signal";
        public const string CATCH_LINK = "intermediate_event_catch_link";
        public const string CATCH_COMPLEX = "intermediate_event_catch_complex";
        public const string CATCH_PARALLEL_COMPLEX = "intermediate_event_catch_parallel_complex";
        public const string THROW_MESSAGE = "intermediate_event_throw_message";
        public const string THROW_ESCALATION = "intermediate_event_throw_escalation";
        public const string THROW_SIGNAL = "intermediate_event_throw_signal";
        public const string THROW_LINK = "intermediate_event_throw_link";
        public const string THROW_COMPLEX = "intermediate_event_throw_complex";
        public const string THROW_COMPENSATION = "intermediate_event_throw_compensation";
    }

    /// <summary>
    /// No lazy set reads this class, so its ids are in neither AllElements nor
    /// DISPLAY_NAME_BY_NAME.
    /// </summary>
    public static class Other
    {
        public const string INITIATING_MESSAGE = "initiatingMessage";
        public const string REPLY_MESSAGE = "replyMessage";
    }

    /// <summary>
    /// The same three ids key the POOL_MARKERS entries in ELEMENT_MARKERS and make up PoolElements.
    /// </summary>
    public static class Pools
    {
        public const string HORIZONTAL_POOL = "horizontalRoad";
        public const string VERTICAL_POOL = "verticalRoad";
        public const string EMPTY_POOL = "emptyPool";
    }

    public static class StartEvent
    {
        public const string NONE = "start_event_none";
        public const string MESSAGE = "start_event_message";
        public const string TIMER = "start_event_timer";
        public const string CONDITION = "start_event_condition";
        public const string SIGNAL = "start_event_signal";
        public const string COMPLEX = "start_event_complex";
        public const string PARALLEL_COMPLEX = "start_event_parallel_complex";
    }

    public static class StartInterruptingEvent
    {
        public const string MESSAGE = "start_interrupting_event_message";
        public const string TIMER = "start_interrupting_event_timer";
        public const string ESCALATION = "start_interrupting_event_escalation";
        public const string CONDITION = "start_interrupting_event_condition";
        public const string ERROR = "start_interrupting_event_error";
        public const string COMPENSATION = "start_interrupting_event_compensation";
        public const string SIGNAL = "start_interrupting_event_signal";
        public const string COMPLEX = "start_interrupting_event_complex";
        public const string PARALLEL_COMPLEX = "start_interrupting_event_parallel_complex";
    }

    public static class StartNonInterruptingEvent
    {
        public const string ESCALATION = "start_non_interrupting_event_escalation";
        public const string CONDITION = "start_non_interrupting_event_condition";
        public const string TIMER = "start_non_interrupting_event_timer";
        public const string MESSAGE = "start_non_interrupting_event_message";
        public const string SIGNAL = "start_non_interrupting_event_signal";
        public const string COMPLEX = "start_non_interrupting_event_complex";
        public const string PARALLEL_COMPLEX = "start_non_interrupting_event_parallel_complex";
    }

    /// <summary>
    /// Holds five ids. The container, boundary-host and inner-node sets each take a different
    /// subset of them.
    /// </summary>
    public static class SubProcesses
    {
        public const string CALL_ACTIVITY = "callActivity";
        public const string TRANSACTION = "transaction";
        public const string SUB_PROCESS = "sub_process";
        public const string SUB_PROCESS_COLLAPSED = "sub_process_collapsed";
        public const string EVENT_SUB_PROCESS = "event_sub_process";
    }

    public static class Tasks
    {
        public const string TASK = "task";
        public const string SERVISE_TASK = "serviceTask";
        public const string MANUAL_TASK = "manualTask";
        public const string BUSINESS_RULE_TASK = "businessRuleTask";
        public const string SCRIPT_TASK = "scriptTask";
        public const string USER_TASK = "userTask";
        public const string SENDING_MESSAGE_ACTIVITY = "sending_message_activity";
        public const string RECEIVING_MESSAGE_ACTIVITY = "receiving_message_activity";
    }

    /// <summary>
    /// GROUP is filtered out of ArtefactElementsWithoutGroup and is added separately to
    /// AllContainerElements.
    /// </summary>
    public static class Artefacts
    {
        public const string GROUP = "group_none";
        public const string DATA_OBJECT = "dataObject";
        public const string INPUT_DATA = "inputData";
        public const string OUTPUT_DATA = "outputData";
        public const string DATA_STORAGE = "dataStorage";
    }

    /// <summary>
    /// Возвращает все свойства класса из вложенного класса
    /// </summary>
    /// <param name="className">Имя вложенного класса</param>
    /// <returns>Коллекция всех свойств класса</returns>
    private static IEnumerable<string> GetConstantValues(string className)
    {
        // Looks up a public nested type by its simple name, and a missing or non-public class
        // throws ArgumentException. When the call comes from a Lazy factory, the Lazy caches that
        // exception and rethrows it on every later Value access.
        var type = typeof(BpmnElements).GetNestedType(className, System.Reflection.BindingFlags.Public) ??
                   throw new ArgumentException("Class " + className + " not found in BpmnElements.");

        // GetFields runs once when the query is built, but the Select is deferred, so each
        // enumeration of the returned sequence reads the field values again. Const fields are
        // static, so null works as the instance argument.
        return from field in type.GetFields(
              System.Reflection.BindingFlags.Public |
              System.Reflection.BindingFlags.Static)
               select (string)field.GetValue(null)!;
    }

    /// <summary>
    /// Возвращает возможность изменения размера элемента
    /// </summary>
    /// <param name="type">Имя элемента</param>
    /// <returns>True - можно изменить размер элемента; false - нельзя</returns>
    public static bool IsResizable(string type)
    {
        // Rebuilt on every call from all task, sub-process and pool ids plus the literal group id,
        // which equals Artefacts.GROUP. For example, "sub_process_collapsed" matches through
        // SubProcessesElements and gives true, while "gateway_xor" or "dataObject" match nothing
        // and give false.
        var resizableElements = TaskElements
            .ToHashSet()
            .AddRange(TaskElements)
            .AddRange(SubProcessesElements)
            .AddRange(["group_none"])
            .AddRange(PoolElements);

        return resizableElements.Contains(type);
    }

    /// <summary>
    /// Each property below returns the cached value of its Lazy field. The first access runs the
    /// reflection or set building, and later accesses reuse that object. The Lazy fields are
    /// declared after these properties, which works because their factories run only on the first
    /// Value access.
    /// </summary>
    public static IEnumerable<string> AllElements => _allElements.Value;

    public static IEnumerable<string> EndEventElements => _endEventElements.Value;

    public static IEnumerable<string> CanHaveMarkers => _canHaveMarkers.Value;

    public static IEnumerable<string> StartEventElements => _startEventElements.Value;

    public static IEnumerable<string> StartInterruptingEventElements => _startInterruptingEventElements.Value;

    public static IEnumerable<string> StartNonInterruptingEventElements => _startNonInterruptingEventElements.Value;

    public static IEnumerable<string> IntermediateEventElements => _intermediateEventElements.Value;

    public static IEnumerable<string> BoundaryEventElements => _boundaryEventElements.Value;

    public static IEnumerable<string> BoundaryNonInterruptingEventElements => _boundaryNonInterruptingEventElements.Value;

    public static IEnumerable<string> AllBoundaryEventElements => _allBoundaryEventElements.Value;

    public static IEnumerable<string> EventElements => _eventElements.Value;

    public static IEnumerable<string> GatewayElements => _gatewayElements.Value;

    public static IEnumerable<string> TaskElements => _taskElements.Value;

    public static IEnumerable<string> ArtefactElements => _artefactElements.Value;

    public static IEnumerable<string> ArtefactElementsWithoutGroup => _artefactElementsWithoutGroup.Value;

    public static IEnumerable<string> SubProcessesElements => _subProcessesElements.Value;

    public static IEnumerable<string> PoolElements => _poolElements.Value;

    public static IEnumerable<string> AllContainerElements => _allContainerElements.Value;

    public static IEnumerable<string> CanHaveBoundaryNodes => _canHaveBoundaryNodes.Value;

    public static IEnumerable<string> CanAttachToBorder => _canAttachToBorder.Value;

    /// <summary>
    /// Works as a membership test: every boundary id maps to true and any other id is simply
    /// absent, so use TryGetValue or ContainsKey rather than the indexer.
    /// </summary>
    public static FrozenDictionary<string, bool> BoundaryNodes => _boundaryNodes.Value;

    /// <summary>
    /// Each per-category lazy caches the deferred query from GetConstantValues, not a materialized
    /// list, so membership tests on these sets scan the fields each time.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _endEventElements = new(() => GetConstantValues(nameof(EndEvents)));
    private static readonly Lazy<IEnumerable<string>> _startEventElements = new(() => GetConstantValues(nameof(StartEvent)));
    private static readonly Lazy<IEnumerable<string>> _startInterruptingEventElements = new(() => GetConstantValues(nameof(StartInterruptingEvent)));
    private static readonly Lazy<IEnumerable<string>> _startNonInterruptingEventElements = new(() => GetConstantValues(nameof(StartNonInterruptingEvent)));
    private static readonly Lazy<IEnumerable<string>> _intermediateEventElements = new(() => GetConstantValues(nameof(IntermediateEvent)));
    private static readonly Lazy<IEnumerable<string>> _boundaryEventElements = new(() => GetConstantValues(nameof(BoundaryEvent)));
    private static readonly Lazy<IEnumerable<string>> _boundaryNonInterruptingEventElements = new(() => GetConstantValues(nameof(BoundaryNonInterruptingEvent)));
    /// <summary>
    /// Drops gateway_parallel_event. That makes GatewayElements, AllElements and
    /// GetTypeAndSubTypeElements ignore it, although DISPLAY_NAME_BY_NAME has a label for it.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _gatewayElements = new(() => GetConstantValues(nameof(Gateway)).Where(g => g != Gateway.PARALLEL_EVENT));
    private static readonly Lazy<IEnumerable<string>> _taskElements = new(() => GetConstantValues(nameof(Tasks)));
    private static readonly Lazy<IEnumerable<string>> _artefactElements = new(() => GetConstantValues(nameof(Artefacts)));
    /// <summary>
    /// Same artefact ids minus group_none, which leaves four.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _artefactElementsWithoutGroup = new(() => GetConstantValues(nameof(Artefacts)).Where(ae => ae != Artefacts.GROUP));
    private static readonly Lazy<IEnumerable<string>> _subProcessesElements = new(() => GetConstantValues(nameof(SubProcesses)));
    private static readonly Lazy<IEnumerable<string>> _poolElements = new(() => GetConstantValues(nameof(Pools)));
    /// <summary>
    /// A deferred projection of the ELEMENT_MARKERS keys, so it always follows that frozen map.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _canHaveMarkers = new(() => ELEMENT_MARKERS.Select(x => x.Key));
    /// <summary>
    /// Interrupting plus non-interrupting boundary ids: 11 + 7 = 18.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _allBoundaryEventElements = new(() => new HashSet<string>(_boundaryEventElements.Value).AddRange(_boundaryNonInterruptingEventElements.Value));
    /// <summary>
    /// References _eventElements, which is declared further down. This works only because the
    /// reference sits inside the factory lambda, evaluated after every static field is set; moving
    /// it into a direct initializer would read null. Totals 5 + 64 + 8 + 5 + 5 + 3 = 90 ids,
    /// leaving out input, the Other ids and gateway_parallel_event.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _allElements = new(() =>
        new HashSet<string>()
            .AddRange(_subProcessesElements.Value)
            .AddRange(_eventElements.Value)
            .AddRange(_taskElements.Value)
            .AddRange(_artefactElements.Value)
            .AddRange(_gatewayElements.Value)
            .AddRange(_poolElements.Value));
    /// <summary>
    /// Every event kind combined: start 7, interrupting start 9, non-interrupting start 7,
    /// intermediate 14, boundary 11, non-interrupting boundary 7 and end 9, giving 64 ids.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _eventElements = new(() => new HashSet<string>(_startEventElements.Value)
        .AddRange(_startInterruptingEventElements.Value)
        .AddRange(_startNonInterruptingEventElements.Value)
        .AddRange(_intermediateEventElements.Value)
        .AddRange(_boundaryEventElements.Value)
        .AddRange(_boundaryNonInterruptingEventElements.Value)
        .AddRange(_endEventElements.Value));
    /// <summary>
    /// The three pools, the sub-processes other than the collapsed one and the call activity
    /// (transaction, sub_process, event_sub_process), and group_none: 7 ids in all.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _allContainerElements = new(() => new HashSet<string>(_poolElements.Value)
        .AddRange(_subProcessesElements.Value.Except([
            SubProcesses.SUB_PROCESS_COLLAPSED,
            SubProcesses.CALL_ACTIVITY
        ]))
        .AddRange([
            Artefacts.GROUP
        ]));
    /// <summary>
    /// After the merge, a LINQ Where removes event_sub_process and ToList materializes the rest.
    /// That gives 8 task ids plus 4 sub-process ids, 12 in all, held in a list whose lookups scan
    /// linearly.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _canHaveBoundaryNodes = new(() => new HashSet<string>(_taskElements.Value)
        .AddRange(_subProcessesElements.Value)
        .Where(x => x != SubProcesses.EVENT_SUB_PROCESS)
        .ToList());
    /// <summary>
    /// All 18 boundary ids plus four catching intermediate events (none, timer, message,
    /// condition), so 22 ids can sit on an activity border.
    /// </summary>
    private static readonly Lazy<IEnumerable<string>> _canAttachToBorder = new(() => new HashSet<string>(_boundaryEventElements.Value)
        .AddRange(_boundaryNonInterruptingEventElements.Value)
        .AddRange([
            IntermediateEvent.CATCH_NONE,
            IntermediateEvent.CATCH_TIMER,
            IntermediateEvent.CATCH_MESSAGE,
            IntermediateEvent.CATCH_CONDITION
        ])
        .ToList());
    /// <summary>
    /// Built from the same 18 boundary ids as AllBoundaryEventElements, but as a frozen map for
    /// fast key lookups.
    /// </summary>
    private static readonly Lazy<FrozenDictionary<string, bool>> _boundaryNodes = new(() =>
        new HashSet<string>(_boundaryEventElements.Value)
            .AddRange(_boundaryNonInterruptingEventElements.Value)
            .ToFrozenDictionary(
                            x => x,
                            _ => true
        ));
    /// <summary>
    /// Tests the categories in a fixed order and returns the first match as a pair of Russian
    /// category and sub-category labels. The category sets hold disjoint ids, so at most one branch
    /// can match. All three start kinds share one sub-category label, both boundary kinds share
    /// another, and non-event categories return an empty sub-category.
    /// </summary>
    public static (string Type, string SubType) GetTypeAndSubTypeElements(string elementName)
    {
        if (StartEventElements.Contains(elementName))
        {
            return ("События", "Стартовые события");
        }
        else if (StartInterruptingEventElements.Contains(elementName))
        {
            return ("События", "Стартовые события");
        }
        else if (StartNonInterruptingEventElements.Contains(elementName))
        {
            return ("События", "Стартовые события");
        }
        else if (IntermediateEventElements.Contains(elementName))
        {
            return ("События", "Промежуточные события");
        }
        else if (BoundaryEventElements.Contains(elementName))
        {
            return ("События", "Граничные события");
        }
        else if (BoundaryNonInterruptingEventElements.Contains(elementName))
        {
            return ("События", "Граничные события");
        }
        else if (EndEventElements.Contains(elementName))
        {
            return ("События", "Конечные события");
        }
        else if (GatewayElements.Contains(elementName))
        {
            return ("Шлюзы", "");
        }
        else if (ArtefactElements.Contains(elementName))
        {
            return ("Артефакты", "");
        }
        else if (TaskElements.Contains(elementName))
        {
            return ("Задачи", "");
        }
        else if (PoolElements.Contains(elementName))
        {
            return ("Участники", "");
        }
        else if (SubProcessesElements.Contains(elementName))
        {
            return ("Подпроцессы", "");
        }

        // Reached for any id that is in no tested set, such as input, initiatingMessage or
        // gateway_parallel_event, and for null. Callers get two empty strings rather than an
        // exception.
        return ("", "");
    }
}
