using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using WelveLia.AI.Services.ProcessDescriptions;

namespace WelveLia.AI.Tools;

/// <summary>
/// Единственный инструмент модели для работы со схемами процессов
/// </summary>
public class ProcessMapTool(IServiceProvider serviceProvider, ILogger<ProcessMapTool> logger)
{
    private readonly IServiceProvider _serviceProvider = serviceProvider;
    private readonly ILogger<ProcessMapTool> _logger = logger;
    /// <summary>
    /// Возвращает инструменты чтения схем для агента
    /// </summary>
    /// <param name="readFragmentsOnly">
    /// Если задано, инструмент GetProcessMapStructure не регистрируется
    /// </param>
    public IEnumerable<AITool> AsAITools(bool readFragmentsOnly = false)
    {
        // The flag removes only GetProcessMapStructure. The overview and fragment readers are
        // always registered.
        if (!readFragmentsOnly)
        {
            yield return AIFunctionFactory.Create(GetProcessMapStructure);
        }
        yield return AIFunctionFactory.Create(ReadSelectedModelOverview);
        yield return AIFunctionFactory.Create(ReadSelectedModelFragment);
    }

    /// <summary>
    /// Прочитать ПОЛНУЮ структуру явно прикрепленной схемы: все фигуры и соединения,
    /// вложенность, подписи, ветвления и фокус пользователя.
    /// Начинать с mapIndex = 0 и последовательно увеличивать до mapCount, читать
    /// целиком. Значения свойств через ReadSelectedModelFragment.
    /// </summary>
    /// <param name="mapIndex">Номер схемы с 0</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Полная структура схемы в читаемом модели виде</returns>
    [System.ComponentModel.Description("Read the COMPLETE structure of an explicitly attached map: every node and connector, containment, labels, branches and focus. Start with mapIndex=0 and iterate mapCount. Use this first for questions about what is on the map or its overall flow. Property values and comments are available separately through ReadSelectedModelFragment.")]
    public Task<string> ReadSelectedModelOverview(int mapIndex = 0, CancellationToken cancellationToken = default)
    {
        // ProcessModelTool is resolved on every call, not injected. GetRequiredService throws if
        // it is not registered.
        return _serviceProvider.GetRequiredService<ProcessModelTool>().ReadSelectedModelOverview(mapIndex, cancellationToken);
    }

    /// <summary>
    /// Прочитать точные ветви карт, прикрепленных к текущему сообщению: текущие правки,
    /// фокус, вложенность, свойства и связи.
    /// Начинать с mapIndex = 0, fragmentIndex = 0: mapIndex указывает на map,
    /// fragmentIndex — на его фрагмент. Продолжать по mapCount и fragmentCount.
    /// </summary>
    /// <param name="mapIndex">Номер map в выборке с 0</param>
    /// <param name="fragmentIndex">Номер фрагмента в map с 0</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Ветка текущей выборки и её содержимое в читаемом модели виде</returns>
    [System.ComponentModel.Description("Read the exact branches of maps explicitly attached to the current message, including current edits, focus, containment, properties and connections. Start at mapIndex=0, fragmentIndex=0. Follow mapCount and fragmentCount to read the remaining maps and fragments before making complete claims.")]
    public Task<string> ReadSelectedModelFragment(int mapIndex = 0, int fragmentIndex = 0, CancellationToken cancellationToken = default)
    {
        return _serviceProvider.GetRequiredService<ProcessModelTool>().ReadSelectedModelFragment(mapIndex, fragmentIndex, cancellationToken);
    }

    /// <summary>
    /// Ответить на вопросы о выбранной карте по её ветви, полной структуре и свойствам
    /// </summary>
    /// <param name="mapId">Идентификатор карты из выбора текущего запроса</param>
    /// <param name="cancellationToken">Токен отмены</param>
    /// <returns>Карта сериализуется только из прикрепленного к текущему запросу выбора;
    /// этот инструмент не может загрузить другую карту по произвольному идентификатору</returns>
    [System.ComponentModel.Description("Answer questions about a selected process map using its exact selected branch, full structure and properties. The map must be in the current request selection.")]
    public async Task<string> GetProcessMapStructure(string mapId, CancellationToken cancellationToken = default)
    {
        // The context is taken from the same provider, so its Selection reflects this request's
        // attached maps.
        var requestContext = _serviceProvider.GetRequiredService<Models.Interaction.AiRequestContext>();
        // An unparseable id and an id missing from the current selection get the same guidance
        // text. The id only gates the call. AskAboutSelectedElements is not given the id, so it
        // works from the request selection rather than a map picked by id.
        if (!Guid.TryParse(mapId, out var id)
            || !requestContext.Selection.Maps.Any(map => map.MapId == id))
        {
            return "Select the map and its branch in the current request first.";
        }

        _logger.LogDebug("Reading selected process model through the snapshot operation.");
        // This returns whatever the snapshot operation returns, with no further checks.
        return await _serviceProvider.GetRequiredService<ProcessModelTool>().AskAboutSelectedElements(cancellationToken);
    }
}
