/*
 * Wraps the intelligence response returned from a chat call.
 */
using WelveLia.AI.Models.Intelligence;

namespace WelveLia.AI.Services.Intelligence;

public sealed record IntelligenceChatResult
{
    public required IntelligenceResponse Response { get; init; }
}
