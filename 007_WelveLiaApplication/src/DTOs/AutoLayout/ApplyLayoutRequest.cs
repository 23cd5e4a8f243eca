/*
 * Carries a process notation with its steps and connections for layout; Name falls back to "Debug
 * Layout" when omitted.
 */
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Application.DTOs.AutoLayout;

public sealed record ApplyLayoutRequest
{
    public required string Notation { get; init; }
    public required List<ProcessStepDto> Steps { get; init; }
    public required List<ProcessConnectionDto> Connections { get; init; }
    public string Name { get; init; } = "Debug Layout";
}
