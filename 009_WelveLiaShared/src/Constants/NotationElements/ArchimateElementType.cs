/*
 * Category labels for notation elements, held as Russian display text for ArchiMate layers, BPMN
 * element groups and BPMN event subgroups. Because the values are display strings, any lookup or
 * grouping by them matches only on the exact text, including case and spaces. Alongside
 * ArchimateElementType, this file also declares the two BPMN classes.
 */
namespace WelveLia.Shared.Constants.NotationElements;

public static class ArchimateElementType
{
    public const string BUSINESS = "Бизнес-слой";
    public const string OTHER = "Дополнительные элементы";
    public const string APP = "Слой приложений";
    public const string TECHNOLOGY_AND_PHYSICAL = "Технологический слой";
    public const string MOTIVATION = "Мотивация";
    public const string IMPLEMENTATION_AND_MIGRATION = "Слой миграции и реализации";
    public const string STRATEGY = "Стратегический слой";
    public const string COMPOSITE = "Композитные элементы";
}

public static class BpmnElementType
{
    public const string EVENTS = "События";
    public const string GATEWAYS = "Шлюзы";
    public const string TASKS = "Задачи";
    public const string SUB_PROCESSES = "Подпроцессы";
    public const string PARTICIPANTS = "Участники";
    public const string DATA = "Данные";
    public const string ARTEFACTS = "Артефакты";
}

/// <summary>
/// Divides the BPMN events group into start, intermediate, boundary and end event subgroups.
/// </summary>
public static class BpmnEventSubType
{
    public const string START = "Стартовые события";
    public const string INTERMEDIATE = "Промежуточные события";
    public const string BORDERING = "Граничные события";
    public const string END = "Конечные события";
}
