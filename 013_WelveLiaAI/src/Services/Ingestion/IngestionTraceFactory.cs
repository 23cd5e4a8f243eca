using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Строка staging-источника в формате, общем для ручной загрузки (`EventLogUpload.ParseRows` → CSV/XES/JSON) и автоматизации
/// (`IngestionEvent` из БД). Один формат → одна группировка в [trace-параметрах][BuildTraces]: никаких отдельных правил «как
/// кейсы собираются при ручной загрузке, а как — при договорном источнике».
/// </summary>
public sealed record StagingEventRow(string CaseId, string Activity, DateTime Timestamp, DateTime? EndTimestamp, string? Resource, string? AttributesJson);

public static class IngestionTraceFactory
{
	/// <summary>Проекция <see cref="IngestionEvent"/> → <see cref="StagingEventRow"/> без отслеживания, упорядоченная по `Id` (порядок вставки).</summary>
	public static IQueryable<StagingEventRow> ProjectRows(IQueryable<IngestionEvent> events)
	{
		return events.AsNoTracking().OrderBy(ingestionEvent => ingestionEvent.Id).Select(ingestionEvent => new StagingEventRow(ingestionEvent.CaseId, ingestionEvent.Activity, ingestionEvent.Timestamp, ingestionEvent.EndTimestamp, ingestionEvent.Resource, ingestionEvent.AttributesJson));
	}

	/// <summary>
	/// Группирует плоские строки в <see cref="EventTrace"/>-последовательности над <see cref="StagingEventRow"/>: CaseId-группы
	/// в порядке первого появления, события внутри кейса — по timestamp; `Resource` + `AttributesJson`
	/// → единый dictionary атрибутов (`resource` кладётся тем же ключом, что у manual-загрузки).
	/// </summary>
	public static IReadOnlyList<EventTrace> BuildTraces(IEnumerable<StagingEventRow> rows)
	{
		var stringPool = new EventLogStringPool(250000);
		var grouped = new Dictionary<string, List<ActivityEvent>>(StringComparer.Ordinal);
		var order = new List<string>();
		foreach (var row in rows)
		{
			// A case's first row fixes its place in the output, so traces keep first-appearance
			// order rather than being sorted by case id.
			if (!grouped.TryGetValue(row.CaseId, out var caseEvents))
			{
				caseEvents = [];
				grouped[row.CaseId] = caseEvents;
				order.Add(row.CaseId);
			}
			// Duration is set only when an end time exists. For example, a start at 10:00 and an
			// end at 10:05 give 5 minutes.
			caseEvents.Add(new ActivityEvent(stringPool.Intern(row.Activity), row.Timestamp, row.EndTimestamp, row.EndTimestamp is { } endTimestamp ? endTimestamp - row.Timestamp : null, BuildAttributes(row.Resource, row.AttributesJson, stringPool)));
		}
		var traces = new List<EventTrace>(order.Count);
		foreach (var caseId in order)
		{
			// OrderBy is stable, so events with equal timestamps keep their input order, which is
			// Id order when the rows come from ProjectRows.
			var orderedEvents = grouped[caseId].OrderBy(activityEvent => activityEvent.Timestamp).ToList();
			traces.Add(new EventTrace(caseId, orderedEvents));
		}
		return traces;
	}

	private static IReadOnlyDictionary<string, string>? BuildAttributes(string? resource, string? attributesJson, EventLogStringPool stringPool)
	{
		if (resource is null && attributesJson is null)
			return null;
		var attributes = new Dictionary<string, string>();
		if (resource is not null)
			attributes["resource"] = stringPool.Intern(resource);
		if (attributesJson is not null)
		{
			// Malformed JSON or a non-string value throws here and aborts the whole BuildTraces
			// call.
			var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(attributesJson);
			if (parsed is not null)
				foreach (var (key, value) in parsed)
					attributes[stringPool.Intern(key)] = stringPool.Intern(value);
		}
		// An empty JSON object with no resource yields null, the same as having no attributes.
		return attributes.Count > 0 ? attributes : null;
	}
}
