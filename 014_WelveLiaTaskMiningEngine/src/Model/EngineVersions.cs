namespace WelveLia.TaskMining.Engine.Model;

/// <summary>
/// The versions of every deterministic engine phase.
/// </summary>
/// <remarks>
/// Bumping one invalidates the derived artifacts of that phase and everything
/// downstream of it, while leaving its inputs untouched.
/// </remarks>
public static class EngineVersions
{
    public const string Model = "1.0";

    /// <summary>
    /// Bump this whenever preprocessing would produce different output for the same input.
    /// </summary>
    public const string Preprocess = "1";

    public const string Tokenize = "1";
}
