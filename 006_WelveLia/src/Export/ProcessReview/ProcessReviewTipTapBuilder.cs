/*
 * Turns a ProcessReviewContext into TipTap JSON built from anonymous objects that System.Text.Json
 * serializes. Build always emits a title heading, a meta paragraph and a closing italic note.
 * Between them, the value, KPI, risk, forecast and recommendation sections are appended in that
 * fixed order to one shared list, and each section adds nothing when its data is null or empty.
 * Sections share the node constructors and formatters below, which render numbers and dates in
 * Russian culture.
 */
using System.Globalization;
using System.Text.Json;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Forecast;
using WelveLia.Mining.Models.Kpi;
using WelveLia.Mining.Models.Risk;

namespace WelveLia.Export.ProcessReview;

/// <summary>
/// Строит TipTap-документ обзора процесса напрямую из уже посчитанных фактов
/// снимка (<see cref="ProcessReviewContext"/>). Содержание целиком детерминированное
/// и фактологическое: проза обязана дословно совпадать с таблицами-«основанием».
/// </summary>
public static class ProcessReviewTipTapBuilder
{
    /// <summary>
    /// Limits only table rows; paragraph totals use the full collections, so a KPI line can say 3
    /// of 10 while the table lists six outcomes.
    /// </summary>
    private const int MaxRows = 6;

    // Красный для нарушенных показателей — семантика «нарушено».
    private const string DangerColor = "#C0392B";

    /// <summary>
    /// Gives comma decimal separators and Russian month names, so 2.5 hours prints as 2,5 ч.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>Собирает готовый tiptap-документ одним прогоном по ctx.</summary>
    /// <param name="context">Снимок, переживающий ре-симуляцию (<see cref="ProcessReviewContext"/>).</param>
    /// <returns>JSON-строка формата TipTap, готовая к записи в <c>SourceReport.Content</c>.</returns>
    public static string Build(ProcessReviewContext context)
    {
        var content = new List<object>
        {
            Heading(1, $"Обзор процесса: {context.ProcessName}"),
            Para(Text(BuildMetaLine(context))),
        };

        AppendValueSection(content, context.Value);
        AppendKpiSection(content, context.Kpi);
        AppendRiskSection(content, context.Risk);
        AppendForecastSection(content, context.Forecast);
        AppendRecommendationsSection(content, context.Recommendations);

        content.Add(Para(Italic(
            "Все показатели рассчитаны детерминированно из снимка прогона; входные числа приведены " +
            "в графе «Основание». Нарратив не изменяет расчётных значений.")));

        var doc = new { type = "doc", content = content.ToArray() };
        return JsonSerializer.Serialize(doc);
    }

    private static string BuildMetaLine(ProcessReviewContext context)
    {
        var date = context.ReportDate.ToString("d MMMM yyyy", Ru);
        // The case count is added only when TotalCases has a value, grouped by N0 with no
        // decimals.
        return context.TotalCases is { } cases
            ? $"Отчёт сформирован {date} · {cases.ToString("N0", Ru)} кейсов"
            : $"Отчёт сформирован {date}";
    }

    /// <summary>
    /// Раздел воздействия — топ находок по часам, идущим в риск.
    /// </summary>
    private static void AppendValueSection(List<object> content, ValueAnalysisResult value)
    {
        // A null result or an empty Findings list drops the whole section, heading included.
        if (value?.Findings is not { Count: > 0 })
        {
            return;
        }

        content.Add(Heading(2, "Воздействие: время и потери"));
        // The total comes from TotalImpactHours, not from the rows below, so it also covers
        // findings cut off by MaxRows.
        content.Add(Para(
            Text("Под риском "),
            Bold(Hours(value.TotalImpactHours)),
            Text(" совокупно по процессу.")));

        var flow = value.Flow;
        // Shown only when Flow exists and reports Available; the percentage is rounded to a whole
        // number, so 72.6 prints as 73%.
        if (flow is { Available: true })
        {
            content.Add(Para(Text(
                $"Эффективность потока — {flow.EfficiencyPercent.ToString("0", Ru)}%: " +
                $"в работе {Hours(flow.ProcessingHours)}, в ожидании {Hours(flow.WaitingHours)}.")));
        }

        var rows = new List<object>
        {
            Row(
                HeaderCell("Находка"),
                HeaderCell("Часы под риском"),
                HeaderCell("Кейсов"),
                HeaderCell("Основание")),
        };

        // Rows keep the order in which the findings arrive; nothing here sorts them.
        foreach (var finding in value.Findings.Take(MaxRows))
        {
            rows.Add(Row(
                Cell(Text(finding.Title)),
                Cell(Text(Hours(finding.ImpactHours))),
                Cell(Text(finding.ImpactedCases.ToString("N0", Ru))),
                Cell(Text(Evidence(finding.Evidence)))));
        }

        content.Add(Table(rows));
    }

    private static void AppendKpiSection(List<object> content, KpiEvaluationResult kpi)
    {
        if (kpi?.Outcomes is not { Count: > 0 })
        {
            return;
        }

        content.Add(Heading(2, "Риск и SLA: целевые показатели"));
        content.Add(Para(
            Text("Нарушено показателей: "),
            Bold(kpi.ViolatedCount.ToString("N0", Ru)),
            Text($" из {kpi.Outcomes.Count.ToString("N0", Ru)}.")));

        var rows = new List<object>
        {
            Row(
                HeaderCell("Показатель"),
                HeaderCell("Цель"),
                HeaderCell("Факт"),
                HeaderCell("Статус")),
        };

        foreach (var outcome in kpi.Outcomes.Take(MaxRows))
        {
            // Only the exact lowercase string violated turns the status red; any other status
            // prints as within target.
            var violated = outcome.Status == "violated";
            var statusRun = violated
                ? (object)Colored("Нарушено", DangerColor)
                : Text("В норме");

            rows.Add(Row(
                Cell(Text(outcome.Target.Name)),
                Cell(Text(Num(outcome.Target.TargetValue))),
                Cell(Text(Num(outcome.ActualValue))),
                Cell(statusRun)));
        }

        content.Add(Table(rows));
    }

    private static void AppendRiskSection(List<object> content, CaseRiskResult risk)
    {
        // The section exists only for a non-empty Cases list; HighRiskCount is printed as given
        // and not recounted from those cases.
        if (risk?.Cases is not { Count: > 0 })
        {
            return;
        }

        content.Add(Heading(2, "Кейсы под риском"));
        content.Add(Para(
            Text("Незавершённых кейсов высокого риска: "),
            Bold(risk.HighRiskCount.ToString("N0", Ru)),
            Text(". Прогноз остатка — по сопоставимым завершённым кейсам.")));

        var rows = new List<object>
        {
            Row(
                HeaderCell("Кейс"),
                HeaderCell("Этап"),
                HeaderCell("Идёт"),
                HeaderCell("Остаток ~"),
                HeaderCell("Риск SLA")),
        };

        foreach (var caseRisk in risk.Cases.Take(MaxRows))
        {
            // Elapsed and median remaining time print as hours; the breach probability is a 0–1
            // fraction that Pct turns into a whole percentage, or a dash when absent.
            rows.Add(Row(
                Cell(Text(caseRisk.CaseId)),
                Cell(Text(caseRisk.CurrentActivity)),
                Cell(Text(Hours(caseRisk.ElapsedHours))),
                Cell(Text(Hours(caseRisk.PredictedRemainingHoursP50))),
                Cell(Text(Pct(caseRisk.SlaBreachProbability)))));
        }

        content.Add(Table(rows));
    }

    private static void AppendForecastSection(List<object> content, ForwardForecastResult forecast)
    {
        // Skipped when there is no forecast or TotalOpenCases is zero or less; this section has no
        // table.
        if (forecast is null || forecast.TotalOpenCases <= 0)
        {
            return;
        }

        content.Add(Heading(2, "Прогноз нагрузки"));

        // Carries its own leading space so it can be glued to the end of the last text run, and is
        // empty when no bottleneck is named.
        var bottleneck = string.IsNullOrEmpty(forecast.EmergingBottleneck)
            ? string.Empty
            : $" Возникающее узкое место — «{forecast.EmergingBottleneck}».";

        content.Add(Para(
            Text($"На горизонте {forecast.HorizonDays.ToString("N0", Ru)} дн.: открытых кейсов " +
                 $"{forecast.TotalOpenCases.ToString("N0", Ru)}, прогноз нарушений SLA "),
            Bold(forecast.ProjectedSlaBreaches.ToString("N0", Ru)),
            Text($", часов под риском {Hours(forecast.TotalHoursAtRisk)}.{bottleneck}")));
    }

    private static void AppendRecommendationsSection(
        List<object> content,
        IReadOnlyList<ProcessReviewRecommendation>? recommendations)
    {
        if (recommendations is null || recommendations.Count == 0)
        {
            return;
        }

        content.Add(Heading(2, "Что делать"));

        // Both accepted and measured count as accepted; the parenthetical appears only when that
        // count is above zero, so 5 recommendations with 2 accepted print as 5 (принято: 2).
        var accepted = recommendations.Count(rec => rec.Status is "accepted" or "measured");
        content.Add(Para(
            Text("Рекомендаций: "),
            Bold(recommendations.Count.ToString("N0", Ru)),
            Text(accepted > 0 ? $" (принято: {accepted.ToString("N0", Ru)})." : ".")));

        var rows = new List<object>
        {
            Row(
                HeaderCell("Действие"),
                HeaderCell("Ожид. выгода"),
                HeaderCell("Этап"),
                HeaderCell("Эффект")),
        };

        foreach (var recommendation in recommendations.Take(MaxRows))
        {
            // A missing or empty target activity shows a dash.
            rows.Add(Row(
                Cell(Text(recommendation.Title)),
                Cell(Text(Hours(recommendation.ExpectedBenefitHours))),
                Cell(Text(string.IsNullOrEmpty(recommendation.TargetActivity)
                    ? "—" : recommendation.TargetActivity!)),
                Cell(Text(EffectLabel(recommendation)))));
        }

        content.Add(Table(rows));
    }

    private static string EffectLabel(ProcessReviewRecommendation recommendation)
    {
        // Without a verdict, the label depends only on status: accepted reads as in progress and
        // every other status as proposed.
        if (recommendation.EffectVerdict is null)
        {
            return recommendation.Status == "accepted"
                ? "в работе"
                : "предложено";
        }

        // Any verdict other than the three known lowercase values, including differently cased
        // ones, maps to ambiguous.
        var verdictRu = recommendation.EffectVerdict switch
        {
            "improved" => "улучшение",
            "worsened" => "ухудшение",
            "unchanged" => "без изменений",
            _ => "неоднозначно",
        };

        // The attributable delta is appended in hours when present, so improved with 12.34 gives
        // улучшение (12,3 ч).
        return recommendation.CausalAttributableDelta is { } delta
            ? $"{verdictRu} ({Hours(delta)})"
            : verdictRu;
    }

    // ── Форматирование ───────────────────────────────────────────────────

    private static string Hours(double value) => value.ToString("0.#", Ru) + " ч";

    /// <summary>
    /// Like Hours, the default format keeps at most one decimal and drops a zero one: 4.0 prints 4
    /// and 4.26 prints 4,3. A null value prints a dash.
    /// </summary>
    private static string Num(double? value, string format = "0.#")
        => value is { } val ? val.ToString(format, Ru) : "—";

    /// <summary>
    /// Expects a fraction: 0.374 becomes 37.4, which rounds to 37%; null prints a dash.
    /// </summary>
    private static string Pct(double? value)
        => value is { } val ? (val * 100d).ToString("0", Ru) + "%" : "—";

    /// <summary>
    /// Shows at most three evidence items as label: value pairs joined by a middle dot; an empty
    /// list prints a dash.
    /// </summary>
    private static string Evidence(IReadOnlyList<ValueEvidenceItem> items)
        => items.Count == 0
            ? "—"
            : string.Join(" · ", items.Take(3).Select(item => $"{item.Label}: {item.Value}"));

    // ── Конструкторы TipTap-узлов ────────────────────────────────────────

    private static object Text(string text) => new { type = "text", text };

    private static object Bold(string text) => new
    {
        type = "text",
        text,
        marks = new object[] { new { type = "bold" } },
    };

    private static object Italic(string text) => new
    {
        type = "text",
        text,
        marks = new object[] { new { type = "italic" } },
    };

    /// <summary>
    /// The color travels as an attribute of a textStyle mark rather than as a mark of its own.
    /// </summary>
    private static object Colored(string text, string hex) => new
    {
        type = "text",
        text,
        marks = new object[] { new { type = "textStyle", attrs = new { color = hex } } },
    };

    private static object Heading(int level, string text) => new
    {
        type = "heading",
        attrs = new { level },
        content = new[] { Text(text) },
    };

    private static object Para(params object[] inline) => new
    {
        type = "paragraph",
        content = inline,
    };

    private static object Table(List<object> rows) => new
    {
        type = "table",
        content = rows.ToArray(),
    };

    private static object Row(params object[] cells) => new
    {
        type = "tableRow",
        content = cells,
    };

    /// <summary>
    /// Header and body cells wrap their inline content in a paragraph instead of holding text nodes
    /// directly.
    /// </summary>
    private static object HeaderCell(string text) => new
    {
        type = "tableHeader",
        content = new[] { Para(Bold(text)) },
    };

    private static object Cell(params object[] inline) => new
    {
        type = "tableCell",
        content = new[] { Para(inline) },
    };
}
