/*
 * Summarizes an AI session with its pin state, last message time and message count.
 */
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.Application.DTOs.Gpt;

/// <summary>
/// Status defaults to Interrupted when not passed.
/// </summary>
public sealed record AiSessionShortDto(
    Guid Id,
    string Name,
    bool IsPinned,
    DateTime LastMessageOn,
    int MessageCount,
    AiCallbackStatus Status = AiCallbackStatus.Interrupted,
    bool HasUnreadMessages = false,
    long ActivityVersion = 0,
    Guid? RequestId = null,
    Guid? ResponseId = null);
