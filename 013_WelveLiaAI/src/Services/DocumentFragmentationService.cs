using System.Text.RegularExpressions;
using Pgvector;
using WelveLia.AI.Infrastructure;
using WelveLia.AI.Models;

namespace WelveLia.AI.Services;

/// <summary>
/// Splits markdown at blank lines into paragraph, table and list-item fragments, each carrying the
/// heading path it stands under, embeds them, and stores them through the vector store.
/// </summary>
public sealed partial class DocumentFragmentationService(ILLMService llm, IVectorStoreService vectorStore) : IDocumentFragmentationService
{
    public async Task<List<DocFragment>> FragmentDocumentAsync(Guid documentId, string markdownContent, string language, CancellationToken cancellationToken = default)
    {
        var fragments = new List<DocFragment>();
        var path = new List<string>();
        var block = new List<string>();

        void Flush()
        {
            if (block.Count == 0) return;
            if (block.All(line => line.TrimStart().StartsWith('|')))
                Add("table", string.Join('\n', block));
            else if (block.All(line => ListItem().IsMatch(line) || line.StartsWith(' ')))
            {
                // Indented lines continue the item above them.
                var items = new List<string>();
                foreach (var line in block)
                    if (ListItem().IsMatch(line) || items.Count == 0) items.Add(line); else items[^1] += "\n" + line;
                items.ForEach(item => Add("item", item));
            }
            else
                Add("paragraph", string.Join('\n', block));
            block.Clear();
        }

        void Add(string kind, string md) => fragments.Add(new DocFragment
        {
            Id = Guid.NewGuid(),
            DocumentId = documentId,
            Lang = language,
            Kind = kind,
            ContentMd = md,
            ContentPlain = Whitespace().Replace(Markup().Replace(md, ""), " ").Trim(),
            SectionPath = path.ToArray(),
        });

        foreach (var line in (markdownContent ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var heading = Heading().Match(line);
            if (heading.Success)
            {
                Flush();
                var level = heading.Groups[1].Length;
                if (path.Count >= level) path.RemoveRange(level - 1, path.Count - level + 1);
                path.Add(heading.Groups[2].Value.Trim());
            }
            else if (string.IsNullOrWhiteSpace(line)) Flush();
            else block.Add(line);
        }
        Flush();
        fragments.RemoveAll(fragment => fragment.ContentPlain.Length == 0);

        if (fragments.Count > 0)
        {
            var embeddings = await llm.GetEmbeddingsBatch(fragments.Select(fragment => fragment.ContentPlain), cancellationToken);
            for (var i = 0; i < fragments.Count && i < embeddings.Count; i++)
                fragments[i].Embedding = new Vector(embeddings[i].embeddings);
        }
        return fragments;
    }

    public Task SaveFragmentsAsync(List<DocFragment> fragments, CancellationToken cancellationToken = default) =>
        vectorStore.UpsertAsync(fragments.Select(fragment => fragment.ToRecord()), cancellationToken);

    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")] private static partial Regex Heading();
    [GeneratedRegex(@"^\s*([-*+]|\d+[.)])\s+")] private static partial Regex ListItem();
    [GeneratedRegex(@"(^\s*([-*+]|\d+[.)])\s+)|[|*_`>#]|-{3,}", RegexOptions.Multiline)] private static partial Regex Markup();
    [GeneratedRegex(@"\s+")] private static partial Regex Whitespace();
}
