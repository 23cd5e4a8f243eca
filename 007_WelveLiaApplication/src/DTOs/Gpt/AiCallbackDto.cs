/*
 * Immutable records that carry an AI callback's session, message, role, status and stage, plus
 * optional temporary session metadata.
 */
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.Application.DTOs.Gpt;

public record AiCallbackDto(Guid SessionId,
    AuthorRole Role,
    Guid MessageId,
    AiCallbackStatus Status,
    MessageUpdateType Stage,
    string Message);

public record AiTempCallbackDto(Guid SessionId,
    string? Metadata,
    string? OpenedMapId);
