/*
 * Builds process-knowledge prompt fragments and a version number from resources embedded in the
 * executing assembly. The constructor reads three markdown resources once and caches three
 * cumulative strings. GetPromptFragment then only picks a cached string, while a JSON resource
 * supplies the version, which defaults to 1.
 */
using System.Reflection;
using System.Text.Json;
using WelveLia.AI.Models.ModelCalibration;

namespace WelveLia.AI.Services.ProcessKnowledge;

public sealed class ProcessKnowledgeLayerService : IProcessKnowledgeLayerService
{
    private readonly string _tier3Fragment;
    private readonly string _tier2Fragment;
    private readonly string _tier1Fragment;
    private readonly int _version;

    public ProcessKnowledgeLayerService()
    {
        var assembly = Assembly.GetExecutingAssembly();
        string tier3 = LoadResource(assembly, "tier3_format.md");
        string tier2Content = LoadResource(assembly, "tier2_thresholds.md");
        string tier1Content = LoadResource(assembly, "tier1_fundamentals.md");

        _tier3Fragment = tier3;
        // The fragments are cumulative. The Tier2 text is preceded by the tier3 text, and the
        // Tier1 text is preceded by both, joined by blank lines, so Tier1 is the largest. A
        // missing resource reads as empty, but its separator stays.
        _tier2Fragment = $"{tier3}\n\n{tier2Content}";
        _tier1Fragment = $"{tier3}\n\n{tier2Content}\n\n{tier1Content}";
        _version = LoadVersion(assembly);
    }

    /// <summary>
    /// Any tier value other than the three named ones falls back to the tier3 text.
    /// </summary>
    public string GetPromptFragment(PmKnowledgeTier tier) => tier switch
    {
        PmKnowledgeTier.Tier3 => _tier3Fragment,
        PmKnowledgeTier.Tier2 => _tier2Fragment,
        PmKnowledgeTier.Tier1 => _tier1Fragment,
        _ => _tier3Fragment
    };

    public int GetVersion() => _version;

    private static string LoadResource(Assembly assembly, string fileName)
    {
        // The resource is found by a case-insensitive match on the end of its name. With several
        // matches the first one listed wins, and no match gives an empty string.
        string? resourcePath = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(fileName, StringComparison.OrdinalIgnoreCase));
        
        if (resourcePath is null) return string.Empty;
        
        using var stream = assembly.GetManifestResourceStream(resourcePath);
        if (stream is null) return string.Empty;
        
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static int LoadVersion(Assembly assembly)
    {
        string? resourcePath = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith("pkl_version.json", StringComparison.OrdinalIgnoreCase));

        if (resourcePath is null) return 1;

        using var stream = assembly.GetManifestResourceStream(resourcePath);
        if (stream is null) return 1;

        // A missing "version" property gives 1, and GetInt32 throws if the value is not a number
        // that fits an int.
        using var doc = JsonDocument.Parse(stream);
        return doc.RootElement.TryGetProperty("version", out var versionProp)
            ? versionProp.GetInt32()
            : 1;
    }
}
