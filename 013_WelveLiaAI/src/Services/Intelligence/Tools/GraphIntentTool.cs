using System.ComponentModel;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Services.Intelligence.GraphCopilot;
using WelveLia.Application.DTOs.Intelligence;

namespace WelveLia.AI.Services.Intelligence.Tools;

/// <summary>Инструмент <c>ProposeGraphView</c> — предлагать пользователю изменение ВИДА графа (раскраска
/// узлов / тюнинг линзы / фильтры) под его запрос.</summary>
/// <remarks>
/// Модель НЕ трогает граф напрямую: она описывает интент через этот тул, а в ответ уходит кнопка
/// «Применить на графе». Граф меняется только по клику пользователя. Без процесса в контексте тул
/// отвечает отказом.
///
/// КОНТЕКСТ ПОЛЕЙ/ГРАФА ПОСТАВЛЯЕТ ФРОНТ: <see cref="CurrentBusinessProcessId"/> /
/// <see cref="CurrentSnapshot"/> / <see cref="CurrentFieldContext"/> — впрыск контекста на турн.
/// <see cref="IGraphIntentCompiler"/> собирает интент по запросу.
///
/// КАРТОЧКИ: строго <see cref="WelveLia.Application.DTOs.Intelligence.AiBlock"/>.
/// </remarks>
public sealed class GraphIntentTool
{
    private static readonly JsonSerializerOptions BlockJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly IGraphIntentCompiler _compiler;
    private readonly ILogger<GraphIntentTool> _logger;

    public GraphIntentTool(IGraphIntentCompiler compiler, ILogger<GraphIntentTool> logger)
    {
        _compiler = compiler;
        _logger = logger;
    }

    /// <summary>Текущий бизнес-процесс (Id) из шапки страницы — фронт впрыскивает на турн.</summary>
    public Guid CurrentBusinessProcessId { get; set; }

    /// <summary>Текущий снапшот графа — фронт впрыскивает на турн.</summary>
    public GraphSnapshot? CurrentSnapshot { get; set; }

    /// <summary>Каталог полей процесса — фронт впрыскивает на турн.</summary>
    public GraphFieldContext? CurrentFieldContext { get; set; }

    /// <summary>Отдаёт тул «интент графа» для агента.</summary>
    public IEnumerable<AITool> AsAITools()
    {
        // The tool name and schema come from the method and its Description attributes. The
        // CancellationToken is bound by the factory and is not offered to the model as an
        // argument.
        yield return AIFunctionFactory.Create(ProposeGraphView);
    }

    [Description("Предложить пользователю изменить ВИД графа процесса под его запрос: подобрать раскраску " +
        "(частота/длительность/переделки/узкие места), пороги фильтрации редких узлов/переходов, линзу OCPM, " +
        "окно времени. Возвращает кнопку «Применить на графе» — граф НЕ меняется сам, пользователь применяет " +
        "по клику. Вызывай, когда пользователь просит что-то показать/отфильтровать/раскрасить НА ГРАФЕ " +
        "(а не посчитать число). Параметр request — запрос пользователя как есть.")]
    public async Task<string> ProposeGraphView(
        [Description("Запрос пользователя к графу на естественном языке, как он его сформулировал.")] string request,
        CancellationToken cancellationToken = default)
    {
        // Без процесса ни одно утверждение про граф не высказывается.
        if (CurrentBusinessProcessId == Guid.Empty)
        {
            // Guid.Empty means no process was injected for this turn. The check runs before
            // compiling, so nothing about a graph is claimed without a process.
            return AnomalyBlock("Нет процесса", "Не определён бизнес-процесс — откройте страницу конкретного процесса и его граф.");
        }

        GraphIntentResult compileResult;
        try
        {
            // A missing snapshot or field catalog becomes an empty object, so the compiler never
            // gets null and still runs on an empty graph.
            compileResult = await _compiler.CompileAsync(
                request, CurrentSnapshot ?? new GraphSnapshot(), CurrentFieldContext ?? new GraphFieldContext(), cancellationToken);
        }
        catch (Exception ex)
        {
            // Every exception is caught here, cancellation included, so the agent always gets a
            // refusal card back instead of a throw.
            _logger.LogWarning(ex, "ProposeGraphView: срыв компиляции для «{Request}»", request);
            return AnomalyBlock("Не получилось", "Не удалось собрать настройку графа по запросу — попробуйте переформулировать.");
        }

        // Не поняли запрос или интент пуст — честно сообщаем (модель ничего не «показывает» наугад).
        if (!compileResult.Understood || !compileResult.Intent.HasChanges)
        {
            // An intent with no changes counts as not understood. The compiler's Reason is shown
            // when it gives one.
            return AnomalyBlock("Не понял запрос", compileResult.Reason ?? "Не удалось понять, что показать на графе — уточните запрос.");
        }

        var intentBlock = new InsightBlock
        {
            Severity = "improvement",
            Title = "Предложение по графу",
            Description = string.IsNullOrWhiteSpace(compileResult.Intent.Narration)
                ? "Подобрал настройки графа под запрос."
                : compileResult.Intent.Narration,
        };

        // Кнопка «Применить на графе» — payload несёт сам GraphIntent под ключом intent.
        var applyBlock = new ActionsBlock
        {
            Actions =
            [
                new AiActionButton
                {
                    Id = "apply-graph-intent",
                    Label = "Применить на графе",
                    Style = "primary",
                    Payload = new Dictionary<string, JsonElement>
                    {
                        ["intent"] = JsonSerializer.SerializeToElement(compileResult.Intent, BlockJsonOptions),
                    },
                },
            ],
        };

        // Order matters: the description card comes first, then the apply button.
        return Serialize([intentBlock, applyBlock]);
    }

    /// <summary>Карточка-аномалия (нет процесса / не поняли запрос / не получилось) — единый формат отказа.</summary>
    private static string AnomalyBlock(string title, string description) => Serialize([new InsightBlock
    {
        // Every refusal uses "anomaly"; a successful proposal uses "improvement".
        Severity = "anomaly",
        Title = title,
        Description = description,
    }]);

    /// <summary>Сериализует блоки в JSON.</summary>
    private static string Serialize(IReadOnlyList<AiBlock> blocks) =>
        JsonSerializer.Serialize(blocks, BlockJsonOptions);
}
