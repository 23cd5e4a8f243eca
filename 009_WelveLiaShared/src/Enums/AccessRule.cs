using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace WelveLia.Shared.Enums;

/// <summary>
/// Marked Obsolete, so every use raises a compiler warning that points to AccessRole. The converter
/// writes member names such as Read to JSON, not numbers.
/// </summary>
[Obsolete("Use AccessRole")]
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AllowedResourceOperationType
{       
    /// <summary>
    /// Чтение
    /// </summary>
    [Description("R")]
    Read = 1,
    /// <summary>
    /// Изменение
    /// </summary>
    [Description("U")]
    Update = 2
}

/// <summary>
/// JsonStringEnumConverter writes member names, so renaming a member changes the JSON. Description
/// holds a kebab-case resource key that is separate from the member name.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum AccessRuleResourceType
{
    /// <summary>
    /// Справочник
    /// </summary>
    [Description("catalogs")]
    Catalogs = 1,
    /// <summary>
    /// Шаблон
    /// </summary>
    [Description("templates")]
    PropertyTemplates = 2,
    /// <summary>
    /// Пространство
    /// </summary>
    [Description("spaces")]
    Spaces = 3,
    /// <summary>
    /// Карта
    /// </summary>
    [Description("maps")]
    Map = 4,
    /// <summary>
    /// Проект репозитория
    /// </summary>
    [Description("task-recorder-project")]
    TaskRecorderProjects = 5,

    /// <summary>
    /// Серия записей задач
    /// </summary>
    [Description("task-record-series")]
    TaskRecordSeries = 6,

    /// <summary>
    /// Бизнес-процессы
    /// </summary>
    [Description("business-processes")]
    BusinessProcesses = 7,

    /// <summary>
    /// Подразделения
    /// </summary>
    [Description("departments")]
    Departments = 8,
    
    /// <summary>
    /// Кандидаты на автоматизацию
    /// </summary>
    [Description("automation-candidates")]
    AutomationCandidates = 9,

    DataSet = Catalogs,
    PropertyTemplate = PropertyTemplates,
    TaskRecorderProject = TaskRecorderProjects,
    BusinessProcess = BusinessProcesses,
    // Types the access-rule services name; explicit values, as the aliases above reset the count.
    OrgStructure = 10,
    Space_AnalyticHierarchy = 11,
    Space_Story = 12,
    Space_StoryStep = 13,
    Space_FormalizedDescription = 14,
    Space_Slider = 15,
    Space_Metric = 16,
    DynamicTable = 17,
    Script = 18,
    DiagramV1 = 19,
    Action = 20,
    ActionV2 = 21,
    Interface = 22
}

/// <summary>
/// These are cumulative bit masks: 1, 3 = 1|2, 7 = 3|4, 15 = 7|8. Each higher role contains every
/// lower one, so HasFlag(Commenter) is true for Editor (7 &amp; 3 == 3) and for FullAccess. No
/// member has the value 0, so default(AccessRole) matches no role.
/// </summary>
[Flags]
public enum AccessRole
{
    /// <summary>
    /// Чтение (Reader)
    /// </summary>
    [Description("R")]
    Reader = 1,

    /// <summary>
    /// Комментарий (Commenter)
    /// </summary>
    [Description("M")]
    Commenter = 3,

    /// <summary>
    /// Редактор (Editor)
    /// </summary>
    [Description("U")]
    Editor = 7,

    /// <summary>
    /// Полный доступ (FullAccess)
    /// </summary>
    [Description("F")]
    FullAccess = 15,

    /// <summary>
    /// The bit that FullAccess adds to Editor: Writer | Creator is the owner's role.
    /// </summary>
    Creator = 8,
    // The role map commands need: they edit the map.
    Manager = Editor,
    Writer = Editor,
    Owner = FullAccess,
    // Bits outside FullAccess: sharing a resource and embedding it.
    Share = 16,
    Embed = 32
}

/// <summary>
/// Типы фильтров
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PolicyFilterType
{
    /// <summary>
    /// Роль
    /// </summary>
    Role = 0,

    /// <summary>
    /// Пользователь
    /// </summary>
    User = 1,

    /// <summary>
    /// Группа
    /// </summary>
    Group = 2,

    /// <summary>
    /// ФИО сотрудника-записывателя задачи
    /// </summary>
    Recorder = 3,

    /// <summary>
    /// Подразделение
    /// </summary>
    Department = 4,

    /// <summary>
    /// Должность
    /// </summary>
    Position = 5,

    /// <summary>
    /// Название бизнес-процесса
    /// </summary>
    ProcessName = 6,

    /// <summary>
    /// URL
    /// </summary>
    Url = 7,

    RecordingMonitor = 8
}

/// <summary>
/// Операторы для фильтров
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PolicyFilterOperator
{
    /// <summary>
    /// Содержит
    /// </summary>
    Contains,

    /// <summary>
    /// Не содержит
    /// </summary>
    NotContains,

    /// <summary>
    /// Начинается со
    /// </summary>
    StartsWith,

    /// <summary>
    /// Не начинается со
    /// </summary>
    NotStartsWith,

    /// <summary>
    /// Заканчивается на
    /// </summary>
    EndsWith,

    /// <summary>
    /// Не заканчивается на
    /// </summary>
    NotEndsWith,

    /// <summary>
    /// Равно
    /// </summary>
    Equals,

    /// <summary>
    /// Не равно
    /// </summary>
    NotEquals,

    /// <summary>
    /// Пусто
    /// </summary>
    IsEmpty,

    /// <summary>
    /// Не пусто
    /// </summary>
    IsNotEmpty
}
