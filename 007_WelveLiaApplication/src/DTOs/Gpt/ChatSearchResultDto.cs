namespace WelveLia.Application.DTOs.Gpt;

/// <summary>One AI chat message found by a search: its session, a snippet and when it was written.</summary>
public sealed record ChatSearchResultDto(Guid SessionId, string? SessionName, string Snippet, DateTime CreatedOn);
