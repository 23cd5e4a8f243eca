/*
 * Pairs an AI session id with a response id in one immutable record.
 */
namespace WelveLia.Application.DTOs.Gpt;

public sealed record MarkAiChatReadDto(Guid SessionId, Guid ResponseId);
