/*
 * Carries uploaded files, a command text and a base URL for an assistant request.
 */
using Microsoft.AspNetCore.Http;

namespace WelveLia.Application.DTOs.Gpt;

public record AiAssistantRequestDto(
    IFormFileCollection Files,
    string Command,
    string BaseUrl);
