namespace WelveLia.Application.DTOs.Gpt;

/// <summary>One operation a tool call returned for the client to apply.</summary>
public sealed record AiOperation(string ToolName, object? Result);
