using System.Collections.Frozen;

namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// Статический каталог отображаемых имён метрик. Чистая функция: без I/O, без состояния,
/// без зависимостей сверх BCL.
/// Вынесен из MetricQueryEngine — WelveLia.Application без ссылки на WelveLia.AI.
/// </summary>
public static class ProcessMetricsCatalog
{
    /// <summary>
    /// Меры, чей предикат «шаг прошёл успешно» включает IsMilestone = 1 шаги — все
    /// trace-меры (медианы времени шага, доля переделок). Над ними без Cohort шаг-вехи
    /// искажают числа (в cohort — ожидаемо: своя база культуры).
    /// </summary>
    private static readonly IReadOnlySet<ProcessMeasure> TraceOnlyMeasures =
        new HashSet<ProcessMeasure>
        {
            ProcessMeasure.SojournMedianMinutes,
            ProcessMeasure.SojournP95Minutes,
            ProcessMeasure.SojournAvgMinutes,
            ProcessMeasure.SojournSumMinutes,
            ProcessMeasure.ReworkRate,
            ProcessMeasure.TransitionFrequency,
            ProcessMeasure.ReworkReturnRate,
        };

    /// <summary>
    /// Отображаемое имя меры (RU) — text-only артефакты (карточка KPI, легенды графиков)
    /// показывают его вместо бренд-строки вида «ProcessMeasure.CaseCount».
    /// </summary>
    public static string MeasureLabel(ProcessMeasure measure) => measure switch
    {
        ProcessMeasure.CaseCount => "Кейсов",
        ProcessMeasure.EventCount => "Событий",
        ProcessMeasure.Frequency => "Частота",
        ProcessMeasure.SojournMedianMinutes => "Медиана времени шага, мин",
        ProcessMeasure.SojournP95Minutes => "P95 времени шага, мин",
        ProcessMeasure.SojournAvgMinutes => "Среднее время шага, мин",
        ProcessMeasure.SojournSumMinutes => "Суммарное время шага, мин",
        ProcessMeasure.ReworkRate => "Доля кейсов с повтором",
        ProcessMeasure.TransitionFrequency => "Частота перехода",
        ProcessMeasure.ReworkReturnRate => "Доля возвратов после шага",
        _ => measure.ToString(),
    };

    /// <summary>Меры, требующие таблицы events.</summary>
    public static bool RequiresTraces(ProcessMeasure measure) => TraceOnlyMeasures.Contains(measure);

    /// <summary>
    /// null, если спек корректен, иначе текст причины.
    /// </summary>
    public static string? Validate(MetricQuerySpec spec)
    {
        // Equal bounds also fail, so the window is never empty. FromUtc == ToUtc is rejected.
        if (spec.FromUtc >= spec.ToUtc)
            return "Начало окна должно быть раньше конца";

        if (string.IsNullOrWhiteSpace(spec.ObjectType))
            return "ObjectType (линза) обязателен";

        // Zero, negatives and anything above 1000 are rejected. 1 and 1000 both pass.
        if (spec.TopN is <= 0 or > 1000)
            return "TopN ∈ [1, 1000]";

        // The count cap runs before the per-filter loop, so a spec with 9 filters reports only
        // this reason.
        if (spec.Filters.Count > 8)
            return "Не более 8 фильтров";

        // Returns on the first bad filter, so later filters go unchecked. Repeated fields are not
        // rejected here.
        foreach (var filter in spec.Filters)
        {
            if (filter.Values.Count == 0)
                return $"Фильтр {filter.Field} без значений";
            if (filter.Values.Count > 200)
                return $"Фильтр {filter.Field}: не более 200 значений";
        }

        // Any other measure with an unlisted dimension passes this check.
        if (spec.Measure == ProcessMeasure.ReworkRate &&
            spec.Dimension is not (ProcessDimension.None or ProcessDimension.Activity))
            return "ReworkRate определён над множеством кейсов — группировка только None или Activity";

        // CaseCount группированный по case_id состоит из единиц — бессмысленная вырожденная
        // диаграмма; Frequency по case — каноничный ответ («сколько раз случился кейс»).
        if (spec.Measure == ProcessMeasure.CaseCount && spec.Dimension == ProcessDimension.CaseId)
            return "CaseCount по кейсу вырожден — используйте Frequency или sojourn-меры";

        // Фильтры на переходы (FromActivity/ToActivity) осмысленны только для measure =
        // TransitionFrequency, которая читает coverage=transitions — пара пред-вычисленных
        // соседних активностей кейса. И наоборот: TransitionFrequency без обеих активностей
        // в фильтре не определена — пара соседей к одной активности не сводится.
        var hasFromFilter = spec.Filters.Any(filter => filter.Field == MetricFilterField.FromActivity);
        var hasToFilter = spec.Filters.Any(filter => filter.Field == MetricFilterField.ToActivity);
        // TransitionFrequency needs both filters, and any other measure with either one is
        // rejected. A single From or To filter therefore never passes.
        if (spec.Measure == ProcessMeasure.TransitionFrequency)
        {
            if (!hasFromFilter || !hasToFilter)
                return "TransitionFrequency требует обе активности перехода — FromActivity и ToActivity";
            // Activity is not in this list, so grouping by it is rejected even though the filters
            // name activities.
            if (spec.Dimension is not (ProcessDimension.None or ProcessDimension.CaseId
                or ProcessDimension.Day or ProcessDimension.Week or ProcessDimension.Month))
                return "TransitionFrequency группируется только по None, CaseId, Day, Week или Month";
        }
        else if (hasFromFilter || hasToFilter)
        {
            return "Фильтры FromActivity/ToActivity применимы только к мере TransitionFrequency";
        }

        // ReworkReturnRate — per-case до/после, без группировки; активность-веха —
        // Activity-фильтр.
        if (spec.Measure == ProcessMeasure.ReworkReturnRate)
        {
            // This checks only that an Activity filter is present. The loop above already keeps
            // its value count between 1 and 200.
            if (!spec.Filters.Any(filter => filter.Field == MetricFilterField.Activity))
                return "ReworkReturnRate требует фильтр Activity — активность-веху, после которой ищем возврат";
            if (spec.Dimension != ProcessDimension.None)
                return "ReworkReturnRate определён над множеством кейсов — группировка только None";
        }

        // The spec is valid only when null comes back. Callers must test for null, not for an
        // empty string.
        return null;
    }
}
