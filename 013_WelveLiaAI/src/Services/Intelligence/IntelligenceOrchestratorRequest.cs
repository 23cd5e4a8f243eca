using System.Text.Json;
using WelveLia.AI.Models.Interaction;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// The transport-neutral request the platform hands to
/// <see cref="IIntelligenceOrchestrator.ExecuteAsync"/>. Built by the API layer from the
/// authenticated principal plus the incoming message so the orchestrator never reaches
/// into an HTTP context and NEVER trusts a caller-supplied user identity.
/// </summary>
/// <remarks>
/// <para>
/// <b>Identity.</b> <see cref="UserId"/> is the platform user resolved server-side from
/// the authenticated <c>ClaimsPrincipal</c>. It is the ACTING WRITE IDENTITY stamped on
/// every row rehydration writes — a chat-borne action carries the human's own identity,
/// not a service account.
/// </para>
/// <para>
/// <b>Auth/scope.</b> <see cref="UserRole"/> is the ONE role Core resolved for the
/// caller (the server-side equivalent of <c>ResolveUserRoleAsync</c>); it reaches the
/// dispatch-scope seam as <see cref="WelveLia.AI.Models.Tools.CapabilityScope.RequiredRole"/>.
/// Nothing here is free deliverable scope input: a client-supplied discovery context id
/// is only an intake reference the identity service re-resolves from server state.
/// </para>
/// <para>
/// <b>Selected chain</b> (<see cref="SelectedChains"/>) is the specialist the CALLER
/// directed, supplied explicitly. It is a tri-state:
/// <list type="bullet">
///   <item><description><c>null</c> — auto-dispatch: consult the router.</description></item>
///   <item><description><c>[[]]</c> — explicit direct mode: the bare chat agent runs under
///     its arch-envelope-admitted tool profile with no specialist seam.</description></item>
///   <item><description><c>[["chain.a"],["chain.b","chain.c"]]</c> — a caller-directed
///     selection: the union of the listed chains must be arch-rights-authorized or the
///     turn fails closed (<c>chain_selection_denied</c>) rather than silently delegating.</description></item>
/// </list>
/// The renderer reads this list to detect that no specialist was consulted; the bridge
/// does NOT inject a banner — the model's own opener (generated under the direct-mode
/// profile from the selection/evasion signals) speaks it on its stream.
/// </para>
/// </remarks>
public sealed record IntelligenceOrchestratorRequest
{
    /// <summary>The platform session/conversation id (<c>ai_sessions.id</c>).</summary>
    public required Guid SessionId { get; init; }

    /// <summary>The user message content to respond to.</summary>
    public required string Message { get; init; }

    /// <summary>
    /// The persisted user message id of THIS turn, when known. Deliverable creation keys
    /// its authoring custody on this id so two turns carrying an identical message (a
    /// repeated prompt) resolve disjoint custody: a regenerate-in-place follows an
    /// assistant, so this id is absent and deliverable authoring is refused
    /// deterministically; an intentional "send again" is a new user message with a new
    /// id and may author a second retained version. Null only on paths that pre-date
    /// the persisted-user-message split.
    /// </summary>
    public Guid? CurrentUserMessageId { get; init; }

    /// <summary>The authenticated platform user id, resolved server-side. Never caller-supplied.</summary>
    public required string UserId { get; init; }

    /// <summary>Optional UI surface identifier (AiSurfaceRegistration resolution context).</summary>
    public string? PageId { get; init; }

    /// <summary>
    /// The UI culture of the HUMAN surface cell (in the renderer, the MessageBar
    /// <c>uiCulture</c> tenant — never the English backstop, which is a data-completeness
    /// gate not an AI identity). Threaded into the agent instructions as a surface-language
    /// directive so the assistant answers in the interface language. Null lets the operator
    /// chain fall back to the platform default.
    /// </summary>
    public string? UiCulture { get; init; }

    /// <summary>
    /// The real platform role the API layer resolved for the caller. Reaches the
    /// capability scope as the role a role-gated tool is admitted against.
    /// </summary>
    public string? UserRole { get; init; }

    /// <summary>
    /// Optional current discovery_context the deliverable's source material comes from —
    /// caller intake NARROWING only. Block-1 shape-checked by the contract; the identity
    /// service re-derives the workspace and its membership/right from server state.
    /// </summary>
    public Guid? DiscoveryContextId { get; init; }

    /// <summary>Optional entity identifiers from the UI context (entity_kind -> entity_id, JSON).</summary>
    public Dictionary<string, JsonElement>? EntityContext { get; init; }

    /// <summary>
    /// First-class access to the intended operation BEFORE any orchestration / delegation.
    /// Authored once by the API layer; every downstream routing
    /// boundary reads this, never re-parses the native request.
    /// </summary>
    public AiInteractionContext? Interaction { get; init; }

    /// <summary>Attachment ids the user referenced (analysis requests).</summary>
    public IReadOnlyList<Guid> AttachmentIds { get; init; } = [];

    /// <summary>
    /// The capability-chain specialist selection the caller directed
    /// (<c>contracts/ai-models.schema.json#/.../ai_user_submission_envelope/properties/selected_chains</c>).
    /// Null = auto-dispatch; <c>[[]]</c> = explicit direct mode (no specialist consulted);
    /// otherwise the union of the listed chains is arch-rights-authorized before a specialist
    /// runs — a denied selection fails closed (<c>AiSelectedChainAuthorizer</c>), never
    /// silently delegating.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> SelectedChains { get; init; } = [];
}
