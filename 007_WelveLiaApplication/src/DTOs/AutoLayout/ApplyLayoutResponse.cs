/*
 * Returns the laid-out map with a diagnostics text that callers need not set.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;

namespace WelveLia.Application.DTOs.AutoLayout;

public sealed record ApplyLayoutResponse
{
    public required MapDto Map { get; init; }
    public string Diagnostics { get; init; }
}
