using System.Reflection;
using WelveLia.AI.Models.AdaptiveEngine;

namespace WelveLia.AI.Services.AdaptiveEngine;

/// <summary>
/// Domain knowledge prompt fragments read from the assembly's embedded resources named
/// <c>industry_{id}.md</c>, <c>role_{id}.md</c>, <c>function_{id}.md</c> and
/// <c>maturity_{level}.md</c>. A missing resource gives null.
/// </summary>
public sealed class DomainKnowledgeLayerService : IDomainKnowledgeLayerService
{
    private readonly Assembly _assembly = Assembly.GetExecutingAssembly();

    public IndustryContext? GetIndustryContext(string industry) =>
        Load("industry", industry) is { } text ? new IndustryContext(industry, text) : null;

    public RolePlaybook? GetRolePlaybook(string role) =>
        Load("role", role) is { } text ? new RolePlaybook(role, text) : null;

    public FunctionContext? GetFunctionContext(string function) =>
        Load("function", function) is { } text ? new FunctionContext(function, text) : null;

    public MaturityGuidance? GetMaturityGuidance(int level) =>
        Load("maturity", level.ToString()) is { } text ? new MaturityGuidance(level, text) : null;

    private string? Load(string kind, string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var suffix = $"{kind}_{id.Trim().ToLowerInvariant()}.md";
        var name = _assembly.GetManifestResourceNames().FirstOrDefault(item => item.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (name is null) return null;
        using var stream = _assembly.GetManifestResourceStream(name);
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
