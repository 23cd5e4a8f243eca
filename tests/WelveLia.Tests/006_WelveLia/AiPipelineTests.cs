using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WelveLia.AI.Models;
using WelveLia.Infrastructure.Ai;
using WelveLia.Infrastructure.Ai.Models;
using WelveLia.Infrastructure.Ai.Models.IR;
using WelveLia.Infrastructure.Ai.Services;
using WelveLia.Infrastructure.Ai.Services.Embedding;
using WelveLia.Infrastructure.Ai.Services.Mappers;
using WelveLia.Infrastructure.Ai.Services.Parsers;
using WelveLia.Infrastructure.Ai.Services.Verification;
using Xunit;

namespace WelveLia.Tests.Server;

public class AiPipelineTests
{
    private static DocFragment Frag(string kind, string text) => new() { Id = Guid.NewGuid(), Kind = kind, ContentPlain = text };

    [Fact]
    public void Hybrid_pipeline_turns_a_regulation_into_a_bpmn_map()
    {
        var fragments = new List<DocFragment>
        {
            Frag("heading", "Шаг 1. Приём заявки"),
            Frag("paragraph", "Ответственный: Секретарь\nВход: Заявка"),
            Frag("heading", "Шаг 2. Проверка заявки"),
            Frag("paragraph", "Ответственный: Юрист\nВариант 1: заявка полна (далее Шаг 3)\nВариант 2: заявка неполна (возврат на Шаг 1)"),
            Frag("heading", "Шаг 3. Регистрация заявки"),
            Frag("paragraph", "Ответственный: Секретарь"),
        };
        var boundary = new ProcessBoundary { SubprocessName = "Обработка заявки", InScopeFragmentIds = fragments.Select(f => f.Id).ToList() };
        var pipeline = new HybridPipelineService(
            [new SectionBlockParser(NullLogger<SectionBlockParser>.Instance)],
            new IRVerifier(NullLogger<IRVerifier>.Instance),
            new IRToBpmnMapper(NullLogger<IRToBpmnMapper>.Instance),
            NullLogger<HybridPipelineService>.Instance);

        var map = pipeline.ExtractProcess(boundary, fragments, "bpmn");

        Assert.Equal(boundary.Id, map.Id);
        Assert.Equal(3, map.Steps.Count(s => s.Type == "task"));
        var gateway = Assert.Single(map.Steps, s => s.Type == "gateway_xor");
        Assert.Equal(["Секретарь", "Юрист"], map.Steps.Where(s => s.Type == "horizontalRoad").Select(s => s.Name).Order());
        var task1 = map.Steps.Single(s => s.Name.StartsWith("Шаг 1 "));
        var task3 = map.Steps.Single(s => s.Name.StartsWith("Шаг 3 "));
        var outs = map.Connections.Where(c => c.FromStepId == gateway.Id && c.Type == "conditional").Select(c => c.ToStepId).Order();
        Assert.Equal(new[] { task1.Id, task3.Id }.Order(), outs);
        var data = Assert.Single(map.Steps, s => s.Name == "Заявка");
        Assert.Contains(map.Connections, c => c.FromStepId == data.Id && c.ToStepId == task1.Id && c.Type == "inputData");
        Assert.Equal(1f, map.Confidence);
    }

    // A reference to step 3 reaches step 3, not an earlier step whose name holds the digit 3.
    [Fact]
    public void Forward_reference_reaches_the_step_of_that_number()
    {
        var ir = new ProcessIR();
        new SectionBlockParser(NullLogger<SectionBlockParser>.Instance).Parse(
        [
            Frag("heading", "Шаг 1. Приём 3 копий заявки"),
            Frag("heading", "Шаг 2. Проверка заявки"),
            Frag("paragraph", "Если заявка полна, далее Шаг 3"),
            Frag("heading", "Шаг 3. Регистрация заявки"),
        ], ir);

        var step2 = ir.Nodes.Single(n => n.StepNumber == "2");
        var step3 = ir.Nodes.Single(n => n.StepNumber == "3");
        Assert.Equal(step3.Id, ir.Edges.Single(e => e.FromNodeId == step2.Id).ToNodeId);
    }

    [Fact]
    public void Verifier_lowers_a_one_outcome_gateway_to_a_direct_link_and_drops_dangling_edges()
    {
        var a = new IRNode { Type = IRNodeType.Step, Name = "A", ResponsibleRoleId = "r" };
        var b = new IRNode { Type = IRNodeType.Step, Name = "B", ResponsibleRoleId = "r" };
        var g = new IRNode { Type = IRNodeType.Gateway, Name = "G" };
        var ir = new ProcessIR { Nodes = [a, g, b] };
        ir.Edges.Add(new IREdge { FromNodeId = a.Id, ToNodeId = g.Id });
        ir.Edges.Add(new IREdge { FromNodeId = g.Id, ToNodeId = b.Id });
        ir.Edges.Add(new IREdge { FromNodeId = b.Id, ToNodeId = "missing" });

        var metrics = new IRVerifier(NullLogger<IRVerifier>.Instance).VerifyAndFix(ir, []);

        Assert.DoesNotContain(g, ir.Nodes);
        var edge = Assert.Single(ir.Edges);
        Assert.Equal((a.Id, b.Id), (edge.FromNodeId, edge.ToNodeId));
        Assert.Equal(1f, metrics.ConnectivityScore);
        Assert.Equal(2, metrics.WarningsCount);
    }

    [Fact]
    public async Task Embeddings_come_from_the_openai_compatible_endpoint()
    {
        // the server's appsettings.json in the test output names a fixed Kestrel endpoint; a free port is asked for here
        await using var llm = LlmEndpoint.Create(["--Kestrel:Endpoints:Http:Url", "http://127.0.0.1:0"]);
        await llm.StartAsync();
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var provider = new TEIEmbeddingProvider(http,
            Options.Create(new EmbeddingsSettings { TeiEndpoint = llm.Urls.First() + "/" }),
            Options.Create(new MemoryOptions()),
            NullLogger<TEIEmbeddingProvider>.Instance);

        var vectors = await provider.EmbedBatchAsync(["приём заявки", "  ", "регистрация"]);

        Assert.Equal(3, vectors.Count);
        Assert.All(vectors, v => Assert.Equal(vectors[0].Length, v.Length));
        Assert.NotEqual(vectors[0], vectors[2]);
        Assert.Empty(await provider.EmbedBatchAsync([]));
    }
}
