/*
 * Pairs an acceptance flag with an optional reason string.
 */
namespace WelveLia.AI.Services.Intelligence;

public sealed record NarrationStartResult(
    bool Accepted,
    string? Reason);
