namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Ambient context carried across a single intelligence/chat call's async flow so that
/// code deeper in the call chain can read the caller's link values (user, discovery
/// context, business process, session, page) without threading them through every call.
/// <para>
/// AsyncLocal flows naturally with the awaited call chain and starts empty at the top
/// of each request, so concurrent users don't see each other's context.
/// </para>
/// </summary>
public static class IntelligenceCallContext
{
    private static readonly AsyncLocal<CallInfo?> CurrentValue = new();

    public static CallInfo? Current
    {
        get => CurrentValue.Value;
        // A value set inside an async method is seen by that flow and the code it awaits or starts
        // afterwards; the caller's value is back once the method returns.
        set => CurrentValue.Value = value;
    }

    /// <summary>
    /// Snapshot of the call's inputs.
    /// </summary>
    public sealed record CallInfo(
        Guid SessionId,
        string? UserId,
        string? PageId,
        Guid? DiscoveryContextId,
        string? UserRole = null,
        Guid? BusinessProcessId = null);
}
