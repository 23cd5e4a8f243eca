namespace WelveLia.Services.Interfaces.Core.Identity;

/// <summary>Lightweight PAT shape check (length + hex charset); no DB.</summary>
public static class PersonalAccessTokenFormat
{
    public const int Length = 32;

    /// <summary>
    /// Only lowercase hex passes; uppercase A-F or a null token returns false.
    /// </summary>
    public static bool IsWellFormed(string? token) =>
        token?.Length == Length && token.All(symbol =>
            symbol is >= '0' and <= '9' or >= 'a' and <= 'f');
}
