namespace WelveLia.Services.AiAssistant.Conversations;

using ViewModels.Intelligence;

/// <summary>
/// One recorded generation turn of an AI conversation.
/// </summary>
public sealed record AiConversationTurn(
    IntelligenceHubRequest Request,
    Guid? LeafId,
    Guid? ParentLeafId = null,
    bool HasNewQuestion = false,
    Guid? ExpectedActiveLeafId = null)
{
    /// <summary>The leaf the answer hangs under: the turn's question.</summary>
    public Guid? BranchLeafId => LeafId;
}
