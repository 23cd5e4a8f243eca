using Microsoft.Extensions.AI;

namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>
/// Asks the chat model for a JSON answer and reads it with <see cref="ModelJson"/>. A request that
/// fails, or whose answer is not JSON, is sent again after a growing wait, up to the given attempts.
/// </summary>
internal sealed class NamingChat(IChatClient? chat, Func<TimeSpan, CancellationToken, Task> delay)
{
    private static readonly ChatOptions JsonAnswer = new() { ResponseFormat = ChatResponseFormat.Json };

    /// <exception cref="NamingFailedException">No attempt gave a readable answer, or there is no chat model.</exception>
    public async Task<T> CompleteJsonAsync<T>(
        string prompt, int maxAttempts, string label, Func<ModelValue, T> read, CancellationToken cancellationToken)
    {
        if (chat is null) throw new NamingFailedException($"{label}: naming is off (no chat model)");
        Exception? last = null;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            if (attempt > 1) await delay(TimeSpan.FromSeconds(1 << (attempt - 2)), cancellationToken);
            ModelValue answer;
            try
            {
                var response = await chat.GetResponseAsync(prompt, JsonAnswer, cancellationToken);
                answer = ModelJson.Parse(ModelJson.StripMarkdown(response.Text));
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                last = exception;
                continue;
            }
            return read(answer);
        }
        throw new NamingFailedException($"{label}: no answer after {maxAttempts} attempt(s): {last?.Message}", last);
    }
}
