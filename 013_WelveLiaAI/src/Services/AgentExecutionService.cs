/*
 * Runs one universal agent for a chat message, sends its reply to the client as SignalR callback
 * events, and saves the reply as an assistant message. ExecuteAgentWithStreamingAsync resolves the
 * agent and creates a session if none is given. It then puts pinned-map context in front of the
 * text through EnrichMessageWithPinnedMaps. The EnableStreamingResponses setting picks the path.
 * The streaming path sends each text chunk as an Append event and saves the joined text when the
 * stream ends. ExecuteNonStreamingAsync waits for the whole reply, saves it, and sends it as a
 * Replace event. Both paths return the session for the caller's next message.
 */
using WelveLia.AI.Agents.Base;
using WelveLia.AI.Configuration;
using WelveLia.AI.Models;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.Application.DTOs.Gpt;
using Microsoft.Agents.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using WelveLia.Domain.Gpt.Enums;
using Microsoft.Extensions.Options;
using System.Text;

namespace WelveLia.AI.Services;

/// <summary>
/// Сервис для выполнения агентов с поддержкой streaming
/// </summary>
public class AgentExecutionService : IAgentExecutionService
{
    /// <summary>
    /// The repository is never injected; each save resolves it from a fresh async scope created
    /// from this provider, and the agent is resolved from it too.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ISignalRNotificationService _signalRService;
    private readonly ILogger<AgentExecutionService> _logger;
    private readonly MultiAgentSystemSettings _settings;

    public AgentExecutionService(
        IServiceProvider serviceProvider,
        ISignalRNotificationService signalRService,
        IOptions<MultiAgentSystemSettings> settings,
        ILogger<AgentExecutionService> logger)
    {
        _serviceProvider = serviceProvider;
        _signalRService = signalRService;
        _logger = logger;
        // Read once here, so the streaming choice stays fixed for this instance.
        _settings = settings.Value;
    }

    /// <summary>
    /// Выполняет UniversalWelveLiaAgent и транслирует результат через SignalR
    ///
    /// <para>
    /// Тип агента игнорируется: для всех запросов используется единый UniversalWelveLiaAgent.
    /// Закрепленные карты передаются агенту в тексте запроса, а сессия агента возвращается
    /// для следующих запросов.
    /// </para>
    /// </summary>
    public async Task<AgentSession?> ExecuteAgentWithStreamingAsync(
        Guid sessionId,
        Guid messageId,
        string userMessage,
        string agentType,
        List<PinnedMapReference>? pinnedMaps = null,
        AgentSession? thread = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation(
                "Starting agent execution. SessionId: {SessionId}, MessageId: {MessageId}, AgentType: {AgentType} (ignored - using UniversalAgent), Pinned maps: {PinnedMapsCount}, Has existing thread: {HasThread}",
                sessionId, messageId, agentType, pinnedMaps?.Count ?? 0, thread != null);

            // Получаем универсальный агент из DI
            var agent = _serviceProvider.GetRequiredService<Agents.UniversalWelveLiaAgent>() ?? throw new InvalidOperationException("UniversalWelveLiaAgent is not registered in DI");

            // Создаем новый thread если не передан
            if (thread == null)
            {
                // A new session has no history; the caller must pass the returned session back for
                // the agent to keep context across messages.
                thread = await agent.CreateSessionAsync(cancellationToken);
            }

            // Обогащаем сообщение контекстом о закрепленных картах
            var enrichedMessage = EnrichMessageWithPinnedMaps(userMessage, pinnedMaps);

            // Выполняем агента
            if (!_settings.EnableStreamingResponses)
            {
                // Here the reply reaches the client as whole Replace events. The streaming steps
                // below are skipped; the non-streaming path saves the reply itself.
                await ExecuteNonStreamingAsync(sessionId, messageId, enrichedMessage, agent, thread, cancellationToken);
                // Returning here also skips the Completed Append event below, because
                // ExecuteNonStreamingAsync sends its own Completed event.
                return thread;
            }

            // Collects every chunk so the full reply can be stored once; chunks "Hel" and "lo" go
            // out as two events but are saved as "Hello".
            var responseBuilder = new StringBuilder();
            var hasStarted = false;

            await foreach (var update in agent.ExecuteStreamingAsync(enrichedMessage, thread, cancellationToken))
            {
                var textChunk = update.Text;
                // Updates with no text add nothing to the reply and send no event.
                if (string.IsNullOrEmpty(textChunk))
                {
                    continue;
                }
                    
                responseBuilder.Append(textChunk);

                // The flag only makes the debug log fire once, on the first chunk that has text.
                if (!hasStarted)
                {
                    hasStarted = true;
                    _logger.LogDebug(
                        "Agent started streaming. SessionId: {SessionId}, AgentId: {AgentId}",
                        sessionId, agent.AgentId);
                }
                    
                // Отправляем чанк через SignalR
                var signalREvent = new AiCallbackSignalRDto(
                    messageId: messageId,
                    sessionId: sessionId,
                    status: AiCallbackStatus.Pending,
                    updateType: MessageUpdateType.Append,
                    content: textChunk);

                // Each send is awaited before the next update is read, so chunks reach the client
                // in the order the agent produced them.
                await _signalRService.SendAiCallbackEvent(signalREvent, cancellationToken);
            }

            // Финальное сообщение - сохраняем в базу
            var fullResponse = responseBuilder.ToString();
            // With no text nothing is saved, but the Completed event below is still sent.
            if (!string.IsNullOrEmpty(fullResponse))
            {
                // Создаем scope для repository
                await using var dbScope = _serviceProvider.CreateAsyncScope();
                // The repository lives only until dbScope is disposed at the end of this block.
                var repository = dbScope.ServiceProvider.GetRequiredService<IAiMessageRepository>();
                
                await repository.SaveOrUpdateMessageAsync(
                    sessionId: sessionId,
                    messageId: messageId,
                    message: fullResponse,
                    updateType: MessageUpdateType.Replace,
                    role: AuthorRole.Assistant,
                    cancellationToken: cancellationToken);
                
                _logger.LogInformation(
                    "AI message saved to database. SessionId: {SessionId}, MessageId: {MessageId}, Length: {Length}",
                    sessionId, messageId, fullResponse.Length);
            }

            // Отправляем событие завершения
            var completionEvent = new AiCallbackSignalRDto(
                messageId: messageId,
                sessionId: sessionId,
                status: AiCallbackStatus.Completed,
                updateType: MessageUpdateType.Append,
                content: string.Empty);

            // Empty Append content marks the end without changing the text the client built from
            // the chunks.
            await _signalRService.SendAiCallbackEvent(completionEvent, cancellationToken);

            _logger.LogInformation(
                "Agent execution completed. SessionId: {SessionId}, MessageId: {MessageId}, ResponseLength: {Length}",
                sessionId, messageId, responseBuilder.Length);

            return thread;
        }
        catch (OperationCanceledException)
        {
            // Cancellation sends no Failed event and is rethrown, unlike other errors.
            _logger.LogWarning(
                "Agent execution cancelled. SessionId: {SessionId}, MessageId: {MessageId}",
                sessionId, messageId);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error executing agent. SessionId: {SessionId}, MessageId: {MessageId}, AgentType: {AgentType}",
                sessionId, messageId, agentType);

            // Отправляем событие ошибки
            var errorEvent = new AiCallbackSignalRDto(
                messageId: messageId,
                sessionId: sessionId,
                status: AiCallbackStatus.Failed,
                updateType: MessageUpdateType.Append,
                content: $"Error: {ex.Message}");

            // The client sees the exception message after "Error: "; if this send throws, its
            // exception replaces the original one.
            await _signalRService.SendAiCallbackEvent(errorEvent, cancellationToken);
                
            throw;
        }
    }

    /// <summary>
    /// Выполнить агента без streaming (весь ответ сразу)
    /// </summary>
    private async Task ExecuteNonStreamingAsync(
        Guid sessionId,
        Guid messageId,
        string userMessage,
        IWelveLiaAgent agent,
        AgentSession thread,
        CancellationToken cancellationToken)
    {
        // Отправляем событие начала обработки
        var initialEvent = new AiCallbackSignalRDto(
            messageId: messageId,
            sessionId: sessionId,
            status: AiCallbackStatus.Pending,
            updateType: MessageUpdateType.Replace,
            content: string.Empty);

        // Pending with empty Replace content tells the client that work on this messageId has
        // begun before any text exists.
        await _signalRService.SendAiCallbackEvent(initialEvent, cancellationToken);

        // Выполняем агента с thread
        var response = await agent.ExecuteAsync(userMessage, thread, cancellationToken);

        // The save is skipped for empty text, but the Completed event below is still sent with
        // response.Text as its content.
        if (!string.IsNullOrEmpty(response.Text))
        {
            await using var dbScope = _serviceProvider.CreateAsyncScope();
            var repository = dbScope.ServiceProvider.GetRequiredService<IAiMessageRepository>();
            await repository.SaveOrUpdateMessageAsync(
                sessionId: sessionId,
                messageId: messageId,
                message: response.Text,
                updateType: MessageUpdateType.Replace,
                role: AuthorRole.Assistant,
                cancellationToken: cancellationToken);
        }

        // Отправляем финальный ответ
        var responseEvent = new AiCallbackSignalRDto(
            messageId: messageId,
            sessionId: sessionId,
            status: AiCallbackStatus.Completed,
            updateType: MessageUpdateType.Replace,
            content: response.Text);

        await _signalRService.SendAiCallbackEvent(responseEvent, cancellationToken);
    }

    /// <summary>
    /// Обогащает пользовательское сообщение контекстом о пинированных картах
    /// </summary>
    private string EnrichMessageWithPinnedMaps(string userMessage, List<PinnedMapReference>? pinnedMaps)
    {
        // With no pins the message is passed through unchanged, with no context header.
        if (pinnedMaps == null || pinnedMaps.Count == 0)
        {
            return userMessage;
        }

        // Формируем контекст о закрепленных картах
        var contextBuilder = new StringBuilder();
        // For one map with name "Sales", the result is: this header, one "- Map ID: …, Name:
        // "Sales"" line, a blank line, two tool hints, a blank line, "USER REQUEST:" and then the
        // original message.
        contextBuilder.AppendLine("CONTEXT: User has pinned the following process maps for reference:");

        foreach (var map in pinnedMaps)
        {
            contextBuilder.AppendLine($"- Map ID: {map.MapId}, Name: \"{map.MapName}\"");
        }

        contextBuilder.AppendLine();
        contextBuilder.AppendLine("You can use the provided tools to work with these maps (e.g., get_process_map_data, search_process_maps).");
        contextBuilder.AppendLine("When the user asks about 'this map' or 'the map', they are likely referring to one of the pinned maps above.");
        contextBuilder.AppendLine();
        contextBuilder.AppendLine("USER REQUEST:");
        contextBuilder.AppendLine(userMessage);

        // Only the IDs are logged, not the map names or the user text.
        _logger.LogDebug(
            "Enriched message with {PinnedMapsCount} pinned maps. Map IDs: {MapIds}",
            pinnedMaps.Count,
            string.Join(", ", pinnedMaps.Select(m => m.MapId)));

        return contextBuilder.ToString();
    }
}
