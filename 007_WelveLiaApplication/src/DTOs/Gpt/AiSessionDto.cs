/*
 * Holds one AI chat session with its commands, status and messages.
 */
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.Application.DTOs.Gpt;

/// <summary>
/// Omitted trailing parameters default to null, false or zero.
/// </summary>
public record AiSessionDto(
    Guid Id,
    List<AiAssistantCommand> Commands,
    string Name,
    AiCallbackStatus Status,
    List<AiSessionMessageDto> Messages,
    Guid? ActiveLeafMessageId = null,
    bool HasUnreadMessages = false,
    long ActivityVersion = 0,
    Guid? RequestId = null,
    Guid? ResponseId = null);
