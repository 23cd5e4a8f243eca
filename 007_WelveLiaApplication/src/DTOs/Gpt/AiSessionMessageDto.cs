/*
 * Holds one message of an AI session, with its author role, text, attached files and date.
 */
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.Application.DTOs.Gpt;

public record AiSessionMessageDto(
    Guid Id,
    AuthorRole Role,
    string Message,
    IEnumerable<AiAttachedFileDto> AttachedFiles,
    DateTime Date,
    string? BlocksJson = null,
    Guid? ParentMessageId = null,
    string? RequestContextJson = null);
