/*
 * Immutable records that carry one chat message to the intelligence hub: the required session id
 * and text, plus optional culture, page context, attachments, selected chains, interaction and
 * map-generation data, and several optional Guid ids.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using WelveLia.AI.Models.Interaction;
using WelveLia.ViewModels.Discovery;
using WelveLia.ViewModels.Map;

namespace WelveLia.ViewModels.Intelligence;

public sealed record IntelligencePageContext
{
    public required string PageId { get; init; }
    /// <summary>
    /// Values stay raw JsonElement so any JSON shape passes through; with no initializer this is
    /// null unless set.
    /// </summary>
    public Dictionary<string, JsonElement> EntityContext { get; init; }
    public List<string> Capabilities { get; init; }
}

public sealed record IntelligenceHubRequest
{
    public required string SessionId { get; init; }
    public required string Message { get; init; }
    public Guid? RequestId { get; init; }
    public string? UiCulture { get; init; }
    public Guid? DiscoveryContextId { get; init; }
    public IntelligencePageContext? PageContext { get; init; }
    /// <summary>
    /// Not required and without a default, so this and SelectedChains are null when omitted.
    /// </summary>
    public IReadOnlyList<Guid> AttachmentIds { get; init; }

    public IReadOnlyList<ChainContextDto> SelectedChains { get; init; }

    public AiInteractionContext? Interaction { get; init; }

    public MapGenerationIntent? Generation { get; init; }

    public Guid? UserMessageId { get; init; }

    public Guid? RegenerateMessageId { get; init; }

    public Guid? RetryUserMessageId { get; init; }

    public Guid? BranchLeafId { get; init; }
}
