/*
 * Immutable positional record pairing a command type string with its label.
 */
namespace WelveLia.Application.DTOs.Gpt;

public record AiAssistantCommand(string Type, string Label);
