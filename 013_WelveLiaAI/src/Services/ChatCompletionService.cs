/*
 * Keeps a running conversation over a Semantic Kernel chat completion service. Each call appends
 * its messages to a persistent history, sends the whole history, stores the reply, and trims the
 * history so that system messages stay and only the newest other messages are kept. Complete
 * builds a one-turn request from a prompt and an optional system context. CompleteChat does the
 * appending and the call.
 */
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;

namespace WelveLia.AI.Services;

public class ChatCompletionService
{
    private readonly IChatCompletionService _chatCompletionService;
    private readonly ChatHistory _chatHistory;
    private readonly int _maxHistoryMessages;
    private readonly int _keepMessagesOnTrim;

    public ChatCompletionService(IChatCompletionService chatCompletionService) : this(chatCompletionService, 100, 20)
    {
    }

    public ChatCompletionService(
        IChatCompletionService chatCompletionService,
        int maxHistoryMessages,
        int keepMessagesOnTrim)
    {
        _chatCompletionService =
            chatCompletionService ?? throw new ArgumentNullException(nameof(chatCompletionService));
        _chatHistory = new ChatHistory();
        // Set default values if not provided
        _maxHistoryMessages = maxHistoryMessages > 0 ? maxHistoryMessages : 100;
        // Keep is capped at half the maximum. For example, a maximum of 10 and keep of 20 gives
        // keep 5, while a non-positive value falls back to 20 without the cap.
        _keepMessagesOnTrim = keepMessagesOnTrim > 0 ? Math.Min(keepMessagesOnTrim, _maxHistoryMessages / 2) : 20;
    }

    public int HistoryCount => _chatHistory.Count;

    public async Task<string?> Complete(string prompt,
        string systemContext = "",
        Dictionary<string, object>? options = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            return null;

        // Create a temporary chat history for this specific request
        var tempChatHistory = new ChatHistory();

        if (!string.IsNullOrWhiteSpace(systemContext))
        {
            // Removing stored system messages first means a new context replaces the old one
            // instead of adding a second. An empty context leaves the stored one in place.
            foreach (var message in _chatHistory.Where(message => message.Role == AuthorRole.System).ToList())
                _chatHistory.Remove(message);
            tempChatHistory.AddSystemMessage(systemContext);
        }

        // The temporary history is copied into the persistent one by CompleteChat, so each call's
        // user messages build up there, and a new system context replaces the stored one.
        tempChatHistory.AddUserMessage(prompt);

        return await CompleteChat(tempChatHistory, options, cancellationToken);
    }

    public async Task<string?> CompleteChat(
        ChatHistory chatHistory,
        Dictionary<string, object>? options = null,
        CancellationToken cancellationToken = default)
    {
        if (chatHistory == null || chatHistory.Count == 0)
            return null;

        if (options == null)
            options = new Dictionary<string, object>();

        // Every message of the given history is appended, including system messages, so repeated
        // calls with the same history duplicate them.
        _chatHistory.AddRange(chatHistory.ToList());

        TrimHistoryIfNeeded();

        // Options with null values are dropped from the execution settings. The trim before the
        // call keeps the request within the limit.
        var result = await _chatCompletionService.GetChatMessageContentAsync(_chatHistory, new PromptExecutionSettings
        {
            ExtensionData =
                options.Where(option => option.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value)
        }, cancellationToken: cancellationToken).ConfigureAwait(false);

        // A null reply is stored and returned as an empty string.
        var content = result.Content ?? "";

        _chatHistory.AddAssistantMessage(content);

        TrimHistoryIfNeeded();

        return content;
    }

    public void ClearHistory()
    {
        var systemMessages = _chatHistory.Where(message => message.Role == AuthorRole.System).ToList();
        _chatHistory.Clear();
        foreach (var message in systemMessages)
            _chatHistory.Add(message);
    }


    public void ClearAllHistory()
    {
        _chatHistory.Clear();
    }

    /// <summary>
    /// With the defaults, 101 messages of which one is a system message become 21: that system
    /// message plus the last 20 others. If there are no more non-system messages than the keep
    /// count, nothing is removed, even above the limit.
    /// </summary>
    private void TrimHistoryIfNeeded()
    {
        if (_chatHistory.Count > _maxHistoryMessages)
        {
            var systemMessages = _chatHistory.Where(message => message.Role == AuthorRole.System).ToList();
            var otherMessages = _chatHistory.Where(message => message.Role != AuthorRole.System).ToList();

            if (otherMessages.Count > _keepMessagesOnTrim)
            {
                var messagesToKeep = otherMessages.Skip(otherMessages.Count - _keepMessagesOnTrim).ToList();

                _chatHistory.Clear();

                foreach (var systemMessage in systemMessages)
                    _chatHistory.Add(systemMessage);

                foreach (var otherMessage in messagesToKeep)
                    _chatHistory.Add(otherMessage);
            }
        }
    }
}
