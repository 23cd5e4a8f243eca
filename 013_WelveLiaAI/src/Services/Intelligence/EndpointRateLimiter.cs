namespace WelveLia.AI.Services.Intelligence;

/// <summary>Process-wide switch that turns the per-user limits of the intelligence endpoints off.</summary>
public static class EndpointRateLimiter
{
    public static bool IsBypassed { get; set; }
}
