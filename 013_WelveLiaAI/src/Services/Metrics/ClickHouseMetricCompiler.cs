namespace WelveLia.AI.Services.Metrics;

/// <summary>
/// Параметризованный SQL по <c>ocel_events</c>: тот же шейп, что гарантированно собирает
/// <c>ClickHouseTimeModeResolver</c> (дизайн дашбордов, Решение 2). Значения уходят только
/// параметрами запроса — в SQL попадает фиксированный индекс над каталогом, никогда значение
/// (тот же принцип, что в резолвере).
/// </summary>
public static class ClickHouseMetricCompiler
{
    /// <summary>
    /// Компилируется ли спецификация в агрегат по <c>ocel_events</c> — иначе это трейс-движок.
    /// </summary>
    public static bool CanCompile(MetricQuerySpec spec) =>
        spec.GraphSelection is null && !ProcessMetricsCatalog.RequiresTraces(spec.Measure)
        && spec.Filters.All(filter => filter.Field is MetricFilterField.Activity
            or MetricFilterField.CaseId or MetricFilterField.Resource);

    /// <summary>
    /// Компилирует спецификацию в параметризованный ClickHouse-SQL: без разреза — одно значение,
    /// с разрезом — строки <c>dimension_key</c>/<c>metric_value</c> по убыванию значения.
    /// </summary>
    public static CompiledMetricQuery Compile(MetricQuerySpec spec, Guid businessProcessId)
    {
        if (!CanCompile(spec))
        {
            throw new ArgumentException(
                $"Мера {spec.Measure} не компилируется в агрегат — трейс-движок");
        }

        var parameters = new Dictionary<string, object?>
        {
            ["business_process_id"] = businessProcessId,
            ["from"] = spec.FromUtc,
            ["to"] = spec.ToUtc,
        };

        // V2: «объекты типа t» (число кейсов) — distinct case_id среди событий
        // с заданной активностью, не все объекты вообще. Activity при CaseId = мера+измерение.
        var caseIdValues = FilterValues(spec, MetricFilterField.CaseId);
        // Each of these cases refers to eo.object_id, which exists only when the join is present.
        var needsObjectJoin = spec.Measure == ProcessMeasure.CaseCount
            || spec.Dimension == ProcessDimension.CaseId
            || caseIdValues is not null;

        // The join keeps only links of the requested object_type. An event linked to several such
        // objects yields one row per object, so count() counts event–object pairs.
        var fromClause = needsObjectJoin
            ? """
              ocel_events AS e
              INNER JOIN ocel_event_objects AS eo
                ON eo.business_process_id = e.business_process_id
               AND eo.event_id = e.event_id
               AND eo.object_type = {object_type:String}
              """
            : "ocel_events AS e";
        if (needsObjectJoin)
        {
            // Added only with the join, because only the joined form contains this placeholder.
            parameters["object_type"] = spec.ObjectType;
        }

        // The time range is half-open: from is included and to is excluded, so adjacent ranges do
        // not overlap.
        var where = new List<string>
        {
            "e.business_process_id = {business_process_id:UUID}",
            "e.timestamp >= {from:DateTime64(3)}",
            "e.timestamp < {to:DateTime64(3)}",
        };

        var activities = FilterValues(spec, MetricFilterField.Activity);
        if (activities is not null)
        {
            where.Add("e.activity IN {activities:Array(String)}");
            parameters["activities"] = activities;
        }

        if (caseIdValues is not null)
        {
            where.Add("eo.object_id IN {case_ids:Array(String)}");
            parameters["case_ids"] = caseIdValues;
        }

        var resources = FilterValues(spec, MetricFilterField.Resource);
        if (resources is not null)
        {
            where.Add("e.metadata['resource'] IN {resources:Array(String)}");
            parameters["resources"] = resources;
        }

        // Дашбордовый контракт: события с пустым ключом ресурса в разрезе ресурсов
        // отбрасываются, а не становятся отдельным «Unknown».
        if (spec.Dimension == ProcessDimension.Resource)
        {
            where.Add("e.metadata['resource'] != ''");
        }

        var measure = spec.Measure == ProcessMeasure.CaseCount
            ? "uniqExact(eo.object_id)"
            : "count()";

        // Weeks use the ISO year, so ISO year 2020, week 5 becomes "2020-W05". Zero-padding keeps
        // the string order chronological.
        var dimensionExpression = spec.Dimension switch
        {
            ProcessDimension.Activity => "e.activity",
            ProcessDimension.CaseId => "eo.object_id",
            ProcessDimension.Day => "toString(toDate(e.timestamp))",
            ProcessDimension.Week => "concat(toString(toISOYear(e.timestamp)), '-W', leftPad(toString(toISOWeek(e.timestamp)), 2, '0'))",
            ProcessDimension.Month => "formatDateTime(e.timestamp, '%Y-%m')",
            ProcessDimension.Resource => "e.metadata['resource']",
            _ => null,
        };

        var whereClause = string.Join("\n  AND ", where);

        // Any dimension not listed gives a single value, and TopN is ignored.
        if (dimensionExpression is null)
        {
            // Без разреза — одно числовое значение (TrendIndicator, KpiCard без сравнения).
            var sql = $"""
                SELECT {measure} AS metric_value
                FROM {fromClause}
                WHERE {whereClause}
                """;
            return new CompiledMetricQuery(sql, parameters);
        }

        var limitClause = string.Empty;
        if (spec.TopN is { } topN)
        {
            limitClause = "\nLIMIT {top_n:Int32}";
            parameters["top_n"] = topN;
        }

        // The second ORDER BY key makes the order of tied values deterministic, so LIMIT cuts them
        // consistently.
        var bars = $"""
            SELECT {dimensionExpression} AS dimension_key, {measure} AS metric_value
            FROM {fromClause}
            WHERE {whereClause}
            GROUP BY dimension_key
            ORDER BY metric_value DESC, dimension_key ASC{limitClause}
            """;
        return new CompiledMetricQuery(bars, parameters);
    }

    private static string[]? FilterValues(MetricQuerySpec spec, MetricFilterField field)
    {
        // Filters on the same field are merged into one IN list, so their values combine as OR.
        // Duplicates are removed using ordinal comparison, and an empty result adds no condition
        // at all.
        var values = spec.Filters
            .Where(filter => filter.Field == field)
            .SelectMany(filter => filter.Values)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return values.Length == 0 ? null : values;
    }
}
