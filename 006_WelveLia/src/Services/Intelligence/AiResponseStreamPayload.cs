using WelveLia.AI.Models.Intelligence;
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.Services.Intelligence;

/// <summary>The streaming callback sent for one chunk of an answer still in progress.</summary>
public static class AiResponseStreamPayload
{
    public static object Build(IntelligenceStreamChunk chunk, string sessionId, string messageId, Guid? leafId, Guid requestId, long answerVersion) => new
    {
        messageId,
        requestId,
        sessionId,
        type = (int)AiCallbackType.Message,
        leafId,
        status = (int)AiCallbackStatus.InProgress,
        streamType = chunk.Type.ToString(),
        delta = chunk.TextDelta,
        toolCall = chunk.ToolCall,
        blocks = chunk.Blocks,
        answerVersion
    };
}
