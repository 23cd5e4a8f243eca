using System.Text;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// LLM-советник ролей колонок загрузки журнала событий. `SuggestAsync` по контракту некритичен: любой
/// срыв chat-client или провайдера превращается в `null`, отдать заведомо неверную
/// раскладку хуже, чем не отдать ничего.
/// </summary>
public sealed class LlmColumnMappingAdvisor(IAiServiceFactory aiServiceFactory, ILogger<LlmColumnMappingAdvisor> logger) : IColumnMappingAdvisor
{
	/// <summary>Короткий: совет заполняет форму поверх готового превью, оператор ждёт обратной связи.</summary>
	private static readonly TimeSpan LlmTimeout = TimeSpan.FromSeconds(30);
	/// <summary>Образец строк в промпте — баланс достаточности контекста и размера запроса.</summary>
	private const int MaxSampleRows = 5;
	/// <summary>Усечение одной ячейки образца: длинные значения раздувают промпт.</summary>
	private const int MaxCellLength = 60;
	/// <summary>Лимит токенов ответа с запасом на рассуждение reasoning-моделей.</summary>
	private const int MaxOutputTokens = 400;

	private const string SystemPrompt =
		"Ты — помощник загрузки журнала событий для process mining. По заголовкам колонок и образцу строк определи, какая колонка играет каждую роль: "
		+ "caseIdColumn — идентификатор экземпляра процесса (кейса, заявки, заказа); activityColumn — название шага/статуса/действия; timestampColumn — момент начала или наступления события; endTimestampColumn — момент завершения шага (если есть отдельная колонка); resourceColumn — исполнитель, пользователь, группа или подразделение. "
		+ "Значение каждой роли — ТОЧНОЕ имя колонки из списка либо null, если подходящей колонки нет. Одна колонка не может занимать две роли. "
		+ "В rationale — одна короткая фраза, почему так. Отвечай СТРОГО JSON без пояснений вне него.";

	public async Task<ColumnMappingAdvice?> SuggestAsync(ColumnMappingAdviceRequest request, CancellationToken cancellationToken)
	{
		// With no columns there is nothing to map, so the model is never called.
		if (request.Columns.Count == 0)
			return null;
		IChatClient? chatClient;
		try
		{
			chatClient = await aiServiceFactory.CreateChatClientAsync(cancellationToken);
		}
		catch (Exception exception)
		{
			logger.LogWarning(exception, "ColumnMappingAdvisor: не удалось создать chat-client");
			return null;
		}
		// Without a chat client there is no advice, and this is not treated as an error.
		if (chatClient is null)
			return null;
		var messages = new List<ChatMessage>
		{
			new(ChatRole.System, SystemPrompt),
			new(ChatRole.User, BuildUserPrompt(request))
		};
		ColumnMappingAdviceDto? dto;
		try
		{
			dto = await StructuredChatCompletion.CompleteAsync<ColumnMappingAdviceDto>(chatClient, messages, LlmTimeout, MaxOutputTokens, cancellationToken);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception exception)
		{
			logger.LogWarning(exception, "ColumnMappingAdvisor: срыв модели при подборе ролей колонок");
			return null;
		}
		// Нормализация сводит ответ модели к фактическому набору колонок; совет без единой роли не отдаётся.
		if (dto is null)
			return null;
		var advice = ColumnMappingAdviceNormalizer.Normalize(dto, request.Columns);
		return advice.HasAnyRole ? advice : null;
	}

	private static string BuildUserPrompt(ColumnMappingAdviceRequest request)
	{
		var sb = new StringBuilder();
		sb.AppendLine("Колонки журнала (по порядку):");
		foreach (var column in request.Columns)
			sb.Append("- ").AppendLine(column);
		// Only the first MaxSampleRows rows go into the prompt, whatever the request contains.
		var sampleRows = request.SampleRows.Take(MaxSampleRows).ToList();
		if (sampleRows.Count > 0)
		{
			sb.AppendLine();
			sb.AppendLine("Образец строк (колонка = значение):");
			for (var i = 0; i < sampleRows.Count; i++)
			{
				sb.Append("Строка ").Append(i + 1).AppendLine(":");
				foreach (var column in request.Columns)
				{
					// A row missing this column leaves value null, so the prompt shows the empty
					// marker instead of dropping the line.
					sampleRows[i].TryGetValue(column, out var value);
					sb.Append("  ").Append(column).Append(" = ").AppendLine(Shorten(value));
				}
			}
		}
		return sb.ToString();
	}

	/// <summary>Усечение одной ячейки для промпта: пустое значение заменяется явным маркером, переводы строк — пробелами.</summary>
	private static string Shorten(string? value)
	{
		if (string.IsNullOrEmpty(value))
			return "(пусто)";
		var singleLine = value.ReplaceLineEndings(" ");
		// A 75-character value becomes its first 60 characters plus one ellipsis character, 61 in
		// total. A value of exactly 60 characters is kept whole.
		return singleLine.Length <= MaxCellLength ? singleLine : $"{singleLine.AsSpan(0, MaxCellLength)}…";
	}
}
