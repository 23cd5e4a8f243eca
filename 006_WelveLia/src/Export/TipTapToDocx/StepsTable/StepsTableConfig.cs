using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WelveLia.Export.TipTapToDocx.StepsTable;

/// <summary>
/// Parses the admin-saved steps-table column layout into the resolved list the generator walks
/// when building the cells. Stored as JSON on the workspace (<c>ExportStepsTableConfig</c>);
/// invalid or missing payload is treated as "no customisation" and falls back to the default
/// - matching the upstream (pmm) behaviour where any reduction of the standard columns only
/// re-orders/hides them.
/// </summary>
public sealed class StepsTableConfig
{
    /// <summary>
    /// Default order/visibility when nothing has been configured: the nine standard attributes.
    /// All visible except those in <see cref="DefaultHiddenKeys"/>, in label order matching the
    /// upstream "Show as list" table - admins delete or re-order to taste afterwards.
    /// </summary>
    public static readonly IReadOnlyList<string> StandardKeys =
    [
        StepNumber, StepName, PreviousStep, NextStep, Condition, Input, Output, ItSystems, Performer
    ];

    public const string StepNumber = "stepNumber";
    public const string StepName = "stepName";
    public const string PreviousStep = "previousStep";
    public const string NextStep = "nextStep";
    public const string Condition = "condition";
    public const string Input = "input";
    public const string Output = "output";
    public const string ItSystems = "itSystems";
    public const string Performer = "performer";

    private readonly IReadOnlyDictionary<string, string> defaultTitles;
    private readonly IReadOnlyDictionary<string, string> propertyNames;

    public StepsTableConfig(
        IReadOnlyDictionary<string, string> defaultTitles,
        IReadOnlyDictionary<string, string> propertyNames)
    {
        this.defaultTitles = defaultTitles;
        this.propertyNames = propertyNames;
    }

    /// <summary>
    /// Resolves <paramref name="rawJson"/> into a column list. Unknown / invalid payload yields
    /// the default - never throws, since the export path must always produce *something* usable.
    /// Entries whose key is neither a standard key nor a custom property key get dropped silently.
    /// </summary>
    public IReadOnlyList<StepColumn> Parse(string? rawJson)
    {
        var parsed = TryParse(rawJson);
        if (parsed == null)
            return BuildDefault();

        var columns = new List<StepColumn>(parsed.Count);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var col in parsed)
        {
            // Null array entries and entries with no key are skipped rather than rejected.
            if (col is not { } dto || string.IsNullOrEmpty(dto.Key))
                continue;
            // Both checks are ordinal and case-sensitive, so "Property.x" or "StepName" is
            // dropped.
            var isCustom = dto.Key.StartsWith(CustomKeyPrefix, StringComparison.Ordinal);
            var isStandard = StandardKeys.Contains(dto.Key);
            if (!isCustom && !isStandard)
                continue;
            // When a key appears more than once, the first entry wins and later entries, including
            // their titles and visibility, are ignored.
            if (!seen.Add(dto.Key))
                continue;
            var title = ResolveTitle(dto.Key, dto.Title, isCustom, dto.TitleOverridden == true);
            // Step name has nowhere else to carry its label - the structured table is the ONLY
            // place it appears - so admins can't hide it. That guarantee has to be enforced here:
            // an older config row (or a hand-edited one) could still say "hidden". Columns without
            // an explicit visibility fall back to their default.
            var visible = dto.Key == StepName || (dto.Visible ?? !DefaultHiddenKeys.Contains(dto.Key));
            columns.Add(new StepColumn(dto.Key, title, visible, isCustom));
        }

        // Compose any standard columns the admin didn't explicitly include - this keeps the
        // export honest if a workspace was configured before new columns shipped: the new column
        // shows up with its default visibility rather than being mysteriously absent.
        foreach (var key in StandardKeys)
        {
            // Missing standard columns go after all configured ones, in StandardKeys order. Custom
            // columns the config leaves out are never added.
            if (!seen.Contains(key))
                columns.Add(new StepColumn(key, DefaultTitle(key), IsDefaultVisible(key), false));
        }

        return columns;
    }

    private string? ResolveTitle(string key, string? storedTitle, bool isCustom, bool titleOverridden)
    {
        // A custom column follows the BPMN property's current name unless the admin typed its
        // title. If that property is gone from propertyNames, it falls back to the stored title,
        // then to the raw key.
        if (isCustom && !titleOverridden && propertyNames.TryGetValue(key, out var liveTitle))
            return liveTitle;
        // For standard columns a stored title beats the translated default, so it stays pinned
        // until the admin clears it.
        return storedTitle ?? DefaultTitle(key);
    }

    private IReadOnlyList<StepColumn> BuildDefault() =>
        StandardKeys.Select(k => new StepColumn(k, DefaultTitle(k), IsDefaultVisible(k), false)).ToList();

    /// <summary>
    /// Identifiers that should map to the BPMN property pool instead of the standard attribute
    /// pool. Stored keys are always prefixed so the JSON payload is self-describing - mixing a
    /// bare "stepName" with "property.Responsible" can never look like the latter is a typo for
    /// the former.
    /// </summary>
    private const string CustomKeyPrefix = "property.";

    /// <summary>
    /// Columns that ship hidden by default - they remain in the option list (an admin can re-
    /// enable) but are hidden unless the saved config says otherwise.
    /// </summary>
    private static readonly IReadOnlySet<string> DefaultHiddenKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        Performer  // hidden by default
    };

    private static bool IsDefaultVisible(string key) =>
        // Step name is mandatory and can't be hidden; every other column is shown unless it is
        // listed as hidden by default.
        key == StepName || !DefaultHiddenKeys.Contains(key);

    private string DefaultTitle(string key) =>
        defaultTitles.TryGetValue(key, out var t) ? t : key;

    private static IReadOnlyList<ColumnDto>? TryParse(string? rawJson)
    {
        // Null, empty or whitespace-only config means no customisation.
        if (string.IsNullOrWhiteSpace(rawJson))
            return null;
        try
        {
            // A JSON null literal also deserialises to null, so it gets the default layout. An
            // empty array parses fine and ends up with the same nine columns, because the loop
            // below appends all of them.
            return JsonSerializer.Deserialize<List<ColumnDto>>(rawJson, TipTapJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lenient DTO mirroring the admin UI's draft state column. <see cref="Key"/> takes one of
    /// the standard keys <see cref="StandardKeys"/> or a <c>property.{propertyKey}</c> for a
    /// custom property column; the rest is per-column overrides (admin-typed title vs live
    /// BPMN-property title, hide/show).
    ///
    /// <para>
    /// <see cref="TitleOverridden"/> distinguishes a deliberately-typed custom title from a
    /// stale coupling to whatever the BPMN property was named at save time. Without this flag,
    /// renaming a referenced property in the BPMN canvas would never reach the rendered cell -
    /// the persisted JSON pinned the title and the parse path honoured it forever.
    /// </para>
    /// </summary>
    private sealed record ColumnDto(string? Key, string? Title, bool? Visible, bool? TitleOverridden);
}
