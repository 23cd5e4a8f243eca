using WelveLia.Application.Handlers.ProcessModeling.Approval;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.Shared.Enums;
using Xunit;

namespace WelveLia.Tests.WelveLiaApplication;

public class ApprovalStateMachineTests
{
    [Fact]
    public async Task Approval_goes_from_edition_to_approved_and_reports_each_state()
    {
        var seen = new List<ApprovalState>();
        var machine = new ApprovalProcessStateMachine(ApprovalState.Created, false, seen.Add);
        await machine.FireAsync(ApprovalTrigger.StartEditing);
        await machine.FireAsync(ApprovalTrigger.StartApproval);
        await machine.FireAsync(ApprovalTrigger.Publish);
        Assert.Equal([ApprovalState.Edition, ApprovalState.Approvement, ApprovalState.Approved], seen);
    }

    [Fact]
    public async Task Approved_publishes_directly_only_when_publishing_immediately()
    {
        var held = new ApprovalProcessStateMachine(ApprovalState.Approved, false, null);
        await Assert.ThrowsAsync<InvalidOperationException>(() => held.FireAsync(ApprovalTrigger.Publish));

        var direct = new ApprovalProcessStateMachine(ApprovalState.Approved, true, null);
        await direct.FireAsync(ApprovalTrigger.Publish);
        Assert.Equal(ApprovalState.Published, direct.State);
    }

    [Theory]
    [InlineData("Ollama", true)]
    [InlineData("openai", false)]
    public void Provider_settings_need_an_api_key_only_where_the_provider_takes_one(string provider, bool complete)
    {
        var settings = new AiProviderSettings { Provider = provider, Endpoint = "http://127.0.0.1:1", ModelId = "m" };
        Assert.Equal(complete, settings.IsFullyConfigured);
    }
}
