using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Services.AiWizard;

/// <summary>
/// Suggests a tree node for each generated map: the node whose text shares the most words with
/// the map's name and description. The answer carries only Success and Message (what callers
/// read), the message listing "map → node" per suggestion.
/// </summary>
public sealed class AutoMapSuggestionService : IAutoMapSuggestionService
{
    public Task<SuggestMapMappingsResponseDto> SuggestMappingsAsync(
        SuggestMapMappingsRequestDto request,
        CancellationToken cancellationToken = default)
    {
        var nodes = request.TreeNodes ?? [];
        var lines = new List<string>();
        foreach (var map in request.ProcessMaps ?? [])
        {
            var words = Words($"{map.Name} {map.Description}");
            var best = nodes.Select(node => (node, score: Words(node.Text).Count(words.Contains)))
                            .Where(pair => pair.score > 0)
                            .OrderByDescending(pair => pair.score)
                            .FirstOrDefault();
            if (best.node != null)
                lines.Add($"{map.Name} → {best.node.Number} {best.node.Text} ({best.node.Id})".Replace("  ", " "));
        }

        return Task.FromResult(new SuggestMapMappingsResponseDto
        {
            Success = lines.Count > 0,
            Message = lines.Count > 0 ? string.Join("\n", lines) : "Подходящих узлов для привязки не найдено"
        });
    }

    private static HashSet<string> Words(string? text) =>
        (text ?? string.Empty).ToLowerInvariant()
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Trim(',', '.', ';', ':', '(', ')', '"', '«', '»'))
            .Where(word => word.Length > 2)
            .ToHashSet();
}
