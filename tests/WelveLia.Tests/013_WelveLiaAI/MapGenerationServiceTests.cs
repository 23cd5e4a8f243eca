using WelveLia.AI.Models;
using WelveLia.AI.Models.Interaction;
using WelveLia.AI.Services.MapGeneration;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using Xunit;

namespace WelveLia.Tests.AI;

public class MapGenerationServiceTests
{
    sealed class Generator(ProcessMapCreationResult result) : IProcessMapGenerator
    {
        public string? Description;
        public Task<ProcessMapCreationResult> BuildGraphAsync(string description, string notation, string language, CancellationToken ct)
        { Description = description; return Task.FromResult(result); }
        public Task<ProcessMapCreationResult> BuildGraphFromDocumentAsync(string d, string n, string l, CancellationToken ct) => throw new NotSupportedException();
        public Task<MapDto> LayoutAsync(ProcessMapDto map, CancellationToken ct) => throw new NotSupportedException();
    }

    static AiRequestContext Context(ProcessModelTarget target)
    {
        var context = new AiRequestContext();
        context.Initialize(new UserDto(Guid.NewGuid(), null, "User"), new AiInteractionContext { Maps = [target] }, "Order to cash");
        return context;
    }

    // The message is the description; a built map lands on the first selected map as one operation.
    [Fact]
    public async Task Generate_BuildsFromMessageOntoSelectedMap()
    {
        var target = new ProcessModelTarget(Guid.NewGuid(), Guid.NewGuid());
        var generator = new Generator(new ProcessMapCreationResult { IsSuccess = true, SerializedMap = "{}" });
        var outcome = await new MapGenerationService(generator).GenerateAsync(Context(target), default);
        Assert.Equal("Order to cash", generator.Description);
        Assert.Equal((target.MapId, target.BranchId), (outcome.MapId!.Value, outcome.BranchId!.Value));
        Assert.Equal(["{}"], outcome.Operations);
    }

    // A failed build gives no operations and its errors as the message.
    [Fact]
    public async Task Generate_FailureReportsErrors()
    {
        var outcome = await new MapGenerationService(new Generator(new ProcessMapCreationResult { Errors = ["no start", "no end"] }))
            .GenerateAsync(Context(new ProcessModelTarget(Guid.NewGuid(), Guid.NewGuid())), default);
        Assert.Empty(outcome.Operations);
        Assert.Equal("no start; no end", outcome.Message);
    }
}
