using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using WelveLia.AI.Infrastructure;
using WelveLia.AI.Services;
using Xunit;

namespace WelveLia.Tests.WelveLiaAI;

public class DocumentFragmentationTests
{
    public class Llm : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name == "GetEmbeddingsBatch"
            ? Task.FromResult(((IEnumerable<string>)args![0]!).Select(text => (1, new[] { (float)text.Length })).ToList())
            : throw new NotSupportedException(method.Name);
    }

    [Fact]
    public async Task Fragments_carry_heading_path_kind_and_embedding()
    {
        var service = new DocumentFragmentationService(DispatchProxy.Create<ILLMService, Llm>(), null!);
        var md = "# Заказ\nВступление **важно**.\n\n## Оплата\n- Счёт\n- Оплата\n  по карте\n\n| a | b |\n|---|---|\n\n# Доставка\nТекст";
        var fragments = await service.FragmentDocumentAsync(Guid.Empty, md, "ru");

        Assert.Equal(["paragraph", "item", "item", "table", "paragraph"], fragments.Select(f => f.Kind));
        Assert.Equal("Вступление важно.", fragments[0].ContentPlain);
        Assert.Equal(["Заказ", "Оплата"], fragments[2].SectionPath);
        Assert.Equal("Оплата по карте", fragments[2].ContentPlain);
        Assert.Equal(["Доставка"], fragments[4].SectionPath);
        Assert.Equal(fragments[4].ContentPlain.Length, fragments[4].Embedding.ToArray()[0]);
    }

    public class Down : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) => throw new HttpRequestException("embeddings down");
    }

    public class Store : DispatchProxy
    {
        public List<string> Calls { get; } = [];
        protected override object? Invoke(MethodInfo? method, object?[]? args) { Calls.Add(method!.Name); return Task.CompletedTask; }
    }

    // A file indexed again while the embedding service fails keeps its indexed fragments: nothing is deleted.
    [Fact]
    public async Task Reindex_while_embeddings_fail_keeps_the_indexed_fragments()
    {
        var store = DispatchProxy.Create<IVectorStoreService, Store>();
        var llm = DispatchProxy.Create<ILLMService, Down>();
        var file = Path.GetTempFileName();
        await File.WriteAllTextAsync(file, "# Заказ\nТекст");
        var service = new KnowledgeBaseService(store, llm, new DocumentFragmentationService(llm, store), NullLogger<KnowledgeBaseService>.Instance);
        await Assert.ThrowsAsync<HttpRequestException>(() => service.IndexDocumentAsync(file));
        File.Delete(file);
        Assert.Empty(((Store)(object)store).Calls);
    }
}
