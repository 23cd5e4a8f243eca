namespace WelveLia.Shared.Constants.NotationElements;

/// <summary>
/// Элементы, которые не должны попадать в списки объектов, доступных для добавления.
/// - <see cref="HIDDEN_IN_LEVEL_SETTINGS"/> — не попадают в выпадающий список в Настройках уровней
///   (через GetPlaceableNotationElements). Элементы добавляются на плоскость неявно при создании
///   коннекторов и должны быть исключены из ручного списка размещения.
/// - <see cref="HIDDEN_IN_ELEMENT_LISTS"/> — не отображаются в боковой панели с типизированными
///   списками элементов (ElementListPage). Это внутренние типизированные заполнители подпроцессов,
///   не предназначенные для прямого добавления пользователем.
/// </summary>
public static class NotationElementVisibility
{
    // Скрыто от Настроек уровней
    public static readonly string[] HIDDEN_IN_LEVEL_SETTINGS =
    [
        // Общие
        "input",
        "junction",
        "arrow_loop",
        // Dragon
        DragonElements.VARIANT,
        DragonElements.BRANCH,
        DragonElements.CHOICE,
        DragonElements.TIMER,
        DragonElements.QUESTION,
        DragonElements.ADDITIONAL_PARAMETER,
        DragonElements.ADDRESS,
    ];

    // Скрыто только из списков объектов в боковой панели (ElementListPage)
    public static readonly string[] HIDDEN_IN_ELEMENT_LISTS =
    [
        // Bpmn
        "replyMessage",
        "initiatingMessage",
        "gateway_parallel_event"
    ];

    /// <summary>
    /// True if the name is in either list; matching is exact and case-sensitive. "input" equals
    /// EpcElements.INPUT, and "junction" and "arrow_loop" equal the DragonElements constants, so
    /// renaming those keys needs the same change here.
    /// </summary>
    public static bool IsHiddenFromObjectSource(string elementName)
        => HIDDEN_IN_LEVEL_SETTINGS.Contains(elementName) || HIDDEN_IN_ELEMENT_LISTS.Contains(elementName);
}
