using System.Collections.Frozen;

namespace WelveLia.Common;

/// <summary>
/// Сопоставление <see cref="DayOfWeek"/> и двухбуквенных русских аббревиатур дней недели,
/// в которых день передаётся через API.
/// </summary>
public static class TaskRecorderScheduleConstants
{
    /// <summary>
    /// Русская двухбуквенная аббревиатура дня недели по <see cref="DayOfWeek"/>,
    /// ровно как они идут в интерфейсе («Пн», «Вт», …).
    /// </summary>
    public static readonly FrozenDictionary<DayOfWeek, string> DAY_TO_RU_ABBR =
        new Dictionary<DayOfWeek, string>
        {
            [DayOfWeek.Monday] = "Пн",
            [DayOfWeek.Tuesday] = "Вт",
            [DayOfWeek.Wednesday] = "Ср",
            [DayOfWeek.Thursday] = "Чт",
            [DayOfWeek.Friday] = "Пт",
            [DayOfWeek.Saturday] = "Сб",
            [DayOfWeek.Sunday] = "Вс",
        }.ToFrozenDictionary();

    /// <summary>
    /// Обратное соответствие для чтения входящих полей: русской аббревиатуры дня недели
    /// к <see cref="DayOfWeek"/>, регистронезависимо («пн», «Пн», «ПН»).
    /// </summary>
    public static readonly FrozenDictionary<string, DayOfWeek> RU_DAY_ABBR =
        new Dictionary<string, DayOfWeek>(StringComparer.OrdinalIgnoreCase)
        {
            ["Пн"] = DayOfWeek.Monday,
            ["Вт"] = DayOfWeek.Tuesday,
            ["Ср"] = DayOfWeek.Wednesday,
            ["Чт"] = DayOfWeek.Thursday,
            ["Пт"] = DayOfWeek.Friday,
            ["Сб"] = DayOfWeek.Saturday,
            ["Вс"] = DayOfWeek.Sunday,
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
}
