/*
 * Exposes one AI function that searches the analytical maps the resolved user may read, by title
 * and by node text, and always answers with a JSON array of UI blocks rather than throwing.
 * SearchAnalyticalMaps checks the query, resolves the user (the session user first, then
 * CurrentUserId), and passes the query to IMapSearchService. The hits become a numbered text block
 * plus a block of navigation buttons. An empty query, no user, zero hits or any exception each
 * produce a single anomaly insight block instead. Every reply goes through Serialize with
 * BlockJsonOptions, so property names are camelCase and null properties are omitted.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Maps;
using WelveLia.AI.Services.Intelligence;
using WelveLia.Application.DTOs.Intelligence;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.AI.Services.Intelligence.Tools;

/// <summary>
/// Tool «Поиск аналитической карты»: по словесному запросу пользователя ищет доступные ему
/// аналитические карты процессов — по названию карты и по тексту её нод (шагов процесса).
/// Возвращает найденные карты с кнопками перехода (<c>navigate-to-map</c>).
/// </summary>
public sealed class AnalyticalMapSearchTool
{
    /// <summary>
    /// Every result button carries this id; which map to open travels in the button payload as
    /// mapId and title.
    /// </summary>
    private const string NavigateToMapActionId = "navigate-to-map";

    /// <summary>
    /// Performs the access-filtered search; this class only shapes the query and renders the
    /// result.
    /// </summary>
    private readonly IMapSearchService _mapSearchService;
    private readonly AiSessionUserContext _sessionUserContext;
    private readonly ILogger<AnalyticalMapSearchTool> _logger;

    public AnalyticalMapSearchTool(
        IMapSearchService mapSearchService,
        AiSessionUserContext sessionUserContext,
        ILogger<AnalyticalMapSearchTool> logger)
    {
        _mapSearchService = mapSearchService;
        _sessionUserContext = sessionUserContext;
        _logger = logger;
    }

    /// <summary>Текущий пользователь — фоллбэк, если сессионный пользователь не определён.</summary>
    public Guid CurrentUserId { get; set; }

    /// <summary>Регистрирует инструмент поиска карт.</summary>
    public IEnumerable<AITool> AsAITools() =>
    [
        AIFunctionFactory.Create(SearchAnalyticalMaps)
    ];

    /// <summary>
    /// The Description texts are what the model sees when choosing and filling the tool; the
    /// returned string is serialized blocks, never raw search data.
    /// </summary>
    [Description(
        "Search analytical process maps the current user can access, by title and by the text of map nodes " +
        "(process steps). Use this when the user asks to FIND a map (e.g. 'find the map with onboarding for " +
        "the credit-issuing department'). Returns ranked candidate maps with navigation buttons. Only maps the " +
        "user is allowed to read are returned. If several candidates match and the request is ambiguous, " +
        "present them and ask the user to refine.")]
    public async Task<string> SearchAnalyticalMaps(
        [Description("Natural-language search phrase, e.g. 'онбординг отдел выдачи кредита'.")] string query,
        [Description("Max number of candidate maps to return (default 8).")] int maxResults = 8,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only input stops here, before user resolution or any service call.
        if (string.IsNullOrWhiteSpace(query))
        {
            return Serialize(AnomalyBlocks("Пустой запрос", "Уточни, какую карту искать — по теме, отделу или шагу процесса."));
        }

        var user = ResolveUser();
        if (user == null)
        {
            return Serialize(NoUserBlocks());
        }

        try
        {
            // maxResults is clamped to 1..15, so 0 becomes 1, 50 becomes 15, and the default 8
            // passes unchanged.
            var result = await _mapSearchService.SearchAccessibleMapsAsync(
                new MapSearchQuery
                {
                    Text = query,
                    MaxResults = Math.Clamp(maxResults, 1, 15)
                },
                user,
                cancellationToken);

            if (result.Hits.Count == 0)
            {
                // AccessibleMapsScanned is shown so the user sees how many readable maps were
                // searched before nothing matched.
                return Serialize(AnomalyBlocks(
                    "Карты не найдены",
                    $"Среди доступных тебе карт ({result.AccessibleMapsScanned}) ничего не совпало с «{query}». " +
                    "Попробуй другие формулировки (название, отдел, конкретный шаг)."));
            }

            return Serialize(BuildResultBlocks(query, result));
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged with the query and turned into an
            // anomaly block.
            _logger.LogError(ex, "Ошибка поиска аналитических карт по запросу «{Query}».", query);
            return Serialize(AnomalyBlocks("Ошибка поиска", "Не удалось выполнить поиск карт. Попробуй ещё раз или уточни запрос."));
        }
    }

    /// <summary>Текущий пользователь: сессионный пользователь; фоллбэк — <see cref="CurrentUserId" />.</summary>
    private UserDto? ResolveUser()
    {
        // The session user takes priority; CurrentUserId is consulted only when the session yields
        // no user.
        var sessionUser = _sessionUserContext.ToUserDto();
        if (sessionUser != null)
        {
            return sessionUser;
        }

        return CurrentUserId == Guid.Empty
            ? null
            : AiSessionUserContext.BuildUserDto(CurrentUserId, null);
    }

    /// <summary>
    /// Builds two blocks whose order matches result.Hits: a numbered markdown list and one button
    /// per hit. A MatchKind outside the three known values adds no suffix. Matched node labels are
    /// listed beneath their hit only when there are any.
    /// </summary>
    private static IReadOnlyList<AiBlock> BuildResultBlocks(string query, MapSearchResult result)
    {
        var text = new StringBuilder();
        text.AppendLine($"Нашёл подходящие карты по запросу «{query}» (показаны {result.Hits.Count}):");
        text.AppendLine();

        var index = 1;
        foreach (var hit in result.Hits)
        {
            text.Append($"{index}. **{hit.Title}**");
            text.Append(hit.MatchKind switch
            {
                MapSearchMatchKind.Title => " — совпадение по названию",
                MapSearchMatchKind.NodeLabel => " — совпадение по шагам карты",
                MapSearchMatchKind.Mixed => " — совпадение по названию и шагам",
                _ => string.Empty
            });
            text.AppendLine();

            if (hit.MatchedNodeLabels.Count > 0)
            {
                var steps = string.Join(", ", hit.MatchedNodeLabels.Select(label => $"«{label}»"));
                text.AppendLine($"   ↳ совпавшие шаги: {steps}");
            }

            index++;
        }

        // Signals that the node-text scan did not cover every accessible map, so a missing map may
        // still exist.
        if (result.NodeScanTruncated)
        {
            text.AppendLine();
            text.AppendLine(
                "_Примечание: доступных карт много, поиск по шагам охватил не все — " +
                "если нужной карты нет в списке, уточни название._");
        }

        var buttons = result.Hits
            .Select(hit => new AiActionButton
            {
                Id = NavigateToMapActionId,
                Label = "Открыть «" + Truncate(hit.Title, 60) + "»",
                Style = "primary",
                Payload = new Dictionary<string, JsonElement>
                {
                    ["mapId"] = ToJsonElement(hit.MapId.ToString()),
                    ["title"] = ToJsonElement(hit.Title)
                }
            })
            .ToList();

        // TrimEnd drops the trailing newline left by the last AppendLine.
        return
        [
            new TextBlock { Content = text.ToString().TrimEnd() },
            new ActionsBlock { Actions = buttons }
        ];
    }

    private static IReadOnlyList<AiBlock> AnomalyBlocks(string title, string description)
    {
        return [new InsightBlock { Severity = "anomaly", Title = title, Description = description }];
    }

    private static IReadOnlyList<AiBlock> NoUserBlocks()
    {
        return
        [
            new InsightBlock
            {
                Severity = "anomaly",
                Title = "Не определён пользователь",
                Description = "Не получилось определить текущего пользователя — обновите страницу и попробуйте снова."
            }
        ];
    }

    /// <summary>
    /// Keeps max-1 characters plus an ellipsis, so a 75-character title with max 60 becomes 59
    /// characters plus "…" (60 in all); a title of exactly 60 characters is kept whole.
    /// </summary>
    private static string Truncate(string value, int max) =>
        value.Length > max ? value[..(max - 1)] + "…" : value;

    private static JsonElement ToJsonElement(object value) =>
        JsonSerializer.SerializeToElement(value, BlockJsonOptions);

    private static string Serialize(IReadOnlyList<AiBlock> blocks) =>
        JsonSerializer.Serialize(blocks, BlockJsonOptions);

    private static readonly JsonSerializerOptions BlockJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
