/*
 * Immutable records that describe an AI message update with its attached files and commands, a
 * reference to a named file, and the activity of a session without any message text.
 */
using WelveLia.Domain.Gpt.Enums;
using System;
using System.Collections.Generic;

namespace WelveLia.Application.DTOs.Gpt;

public record AiCallbackSignalRDto(
    Guid MessageId,
    Guid SessionId,
    AiCallbackStatus Status,
    MessageUpdateType Stage,
    string? Message,
    IEnumerable<AiAttachedFileDto> AttachedFiles,
    IEnumerable<AiAssistantCommand> Commands,
    AuthorRole AuthorRole)
{
    /// <summary>
    /// Shorthand for plain text updates: it passes empty file and command lists and always sets the
    /// author to the assistant.
    /// </summary>
    public AiCallbackSignalRDto(Guid messageId, Guid sessionId, AiCallbackStatus status, MessageUpdateType updateType, string? content)
        : this(messageId, sessionId, status, updateType, content, [], [], AuthorRole.Assistant) { }
}

public record AiAttachedFileDto(Guid Id, string Name);

/// <summary>
/// Chat activity for a session. Does not carry message text.
/// </summary>
public sealed record AiChatActivityDto(
    Guid SessionId,
    AiCallbackStatus Status,
    bool HasUnreadMessages = false,
    long ActivityVersion = 0,
    Guid? RequestId = null,
    Guid? ResponseId = null);
