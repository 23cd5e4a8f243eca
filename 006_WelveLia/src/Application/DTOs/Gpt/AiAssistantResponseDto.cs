/*
 * Result of an assistant request: session id, status text and message.
 */
using System;

namespace WelveLia.Application.DTOs.Gpt;

public record AiAssistantResponseDto(
    Guid SessionId,
    string Status,
    string Message);
