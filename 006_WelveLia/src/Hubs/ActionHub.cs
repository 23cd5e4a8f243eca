/*
 * Serves authenticated SignalR clients with three kinds of work: joining and leaving named groups
 * that other server code broadcasts into, real-time collaboration on a map branch, and running AI
 * chat turns. Collaboration runs through the presence tracker and the hot-layer store.
 * JoinMapPresence registers the connection and returns the roster, UpdatePresence and
 * TrackCommands relay changes to the other members of the map-branch group, SyncHotLayerEvents
 * catches a client up, and disconnect clears every presence entry of the connection. An AI turn in
 * SendIntelligenceMessage passes access and rate checks, prepares the conversation turn, starts a
 * cancellable generation and an activity record, produces the answer, persists it, and only then
 * broadcasts completion to the caller and the session group. Scoped services come from scopes
 * opened per call, and the catch paths open fresh scopes because the request scope is gone by
 * then.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using WelveLia.Application.Commands.Map;
using WelveLia.Application.DTOs.Intelligence;
using WelveLia.Application.DTOs.TaskMining;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.HotLayer;
using WelveLia.ViewModels.ActionHub;
using WelveLia.ViewModels.Intelligence;

namespace WelveLia.Hubs;

[Microsoft.AspNetCore.Authorization.Authorize]
public partial class ActionHub : Hub
{
    private readonly CompetitiveLicenseService _competitiveLicensesService;
    /// <summary>
    /// Methods that need scoped services (access evaluation, the database context, the hot-layer
    /// store, the conversation services) open their own scope from this factory rather than holding
    /// such services as fields.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Holds who is on which map branch, keyed by map id, branch id and SignalR connection id;
    /// JoinMapPresence, UpdatePresence, LeaveMapPresence and disconnect cleanup all read or change
    /// it.
    /// </summary>
    private readonly IPresenceTracker _presenceTracker;
    private readonly Microsoft.Extensions.Logging.ILogger<ActionHub> _logger;
    /// <summary>
    /// Checked once per chat message, keyed by the caller's user id as a string, before any
    /// conversation work starts.
    /// </summary>
    private readonly WelveLia.AI.Services.Intelligence.IntelligenceRateLimiter _intelligenceRateLimiter;
    /// <summary>
    /// Begin(sessionId, ConnectionAborted) yields a disposable handle whose Token the AI turns use
    /// in place of the connection token once generation has started.
    /// </summary>
    private readonly WelveLia.Services.Interfaces.IAiGenerationCancellation _generationCancellation;
    
    /// <summary>
    /// Used to parse the JSON inside GRAPH and COMPARISON markers, so lower-camel keys such as
    /// contextId bind to the marker records' PascalCase properties.
    /// </summary>
    private readonly static System.Text.Json.JsonSerializerOptions CamelCaseJsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };
    private readonly static string[] AllowedActionTypes = ["action", "form_submit", "dismiss"];
    private readonly static Regex ActionIdPattern = new(@"^[a-zA-Z0-9_\-\.]+$", RegexOptions.Compiled);

    private const int MaxSignalRPayloadSize = 32 * 1024;
    private const int MaxCommandsPerRequest = 100;

    public ActionHub(
        CompetitiveLicenseService competitiveLicensesService,
        IServiceScopeFactory scopeFactory,
        IPresenceTracker presenceTracker,
        Microsoft.Extensions.Logging.ILogger<ActionHub> logger,
        WelveLia.AI.Services.Intelligence.IntelligenceRateLimiter intelligenceRateLimiter,
        WelveLia.Services.Interfaces.IAiGenerationCancellation generationCancellation)
    {
        _competitiveLicensesService = competitiveLicensesService;
        _scopeFactory = scopeFactory;
        _presenceTracker = presenceTracker;
        _logger = logger;
        _intelligenceRateLimiter = intelligenceRateLimiter;
        _generationCancellation = generationCancellation;
    }

    /// <summary>
    /// Nothing is restored here: group membership belongs to a connection id, so a client that
    /// reconnects under a new id must call the subscribe methods again.
    /// </summary>
    public override async Task OnConnectedAsync()
    {
        await base.OnConnectedAsync();
    }

    /// <summary>
    /// Presence is cleared before the base call so other clients get onPresenceRemoved; SignalR
    /// drops the connection's group memberships on its own when it closes.
    /// </summary>
    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        await CleanupPresenceOnDisconnect();
        await base.OnDisconnectedAsync(exception);
    }

    #region Group Management

    /// <summary>
    /// The base name is used unchanged, so every connection subscribing to, say, "map_events"
    /// shares one group, and the broadcasting side must target exactly that string.
    /// </summary>
    private Task AddToGroupByNameAsync(string baseGroupName)
    {
        var groupName = baseGroupName;
        return Groups.AddToGroupAsync(Context.ConnectionId, groupName);
    }
    
    private Task RemoveFromGroupByNameAsync(string baseGroupName)
    {
        var groupName = baseGroupName;
        return Groups.RemoveFromGroupAsync(Context.ConnectionId, groupName);
    }

    #endregion Group Management

    #region Map Events

    /// <summary>
    /// Joins the shared map_events group without an access evaluation, in contrast to
    /// AddMapByIdEventsSubscriber, which checks Reader access to one map first.
    /// </summary>
    public async Task AddMapEventsSubscriber()
    {
        await AddToGroupByNameAsync("map_events");
    }

    public async Task RemoveMapEventsSubscriber()
    {
        await RemoveFromGroupByNameAsync("map_events");
    }

    #endregion Map Events

    #region Spaces Events

    /// <summary>
    /// Same shared-group pattern for space events and, below, task-mining events; removal only ever
    /// affects the calling connection.
    /// </summary>
    public async Task AddSpacesEventsSubscriber()
    {
        await AddToGroupByNameAsync("space_events");
    }

    public async Task RemoveSpacesEventsSubscriber()
    {
        await RemoveFromGroupByNameAsync("space_events");
    }

    #endregion Spaces Events

    #region Task Mining Events

    public async Task AddTaskMiningEventsSubscriber()
    {
        await AddToGroupByNameAsync("task_mining_events");
    }

    public async Task RemoveTaskMiningEventsSubscriber()
    {
        await RemoveFromGroupByNameAsync("task_mining_events");
    }

    #endregion Task Mining Events

    #region Node Events

    /// <summary>
    /// The group key combines node id and version, so a client watching version 3 of a node hears
    /// nothing sent for version 4 and must unsubscribe with the same id and version pair it joined
    /// with.
    /// </summary>
    public async Task AddNodeEventsSubscriber(Guid id, int version)
    {
        var groupName = ActionHubConstants.GroupNames.NodeEventsById(id, version);
        await Groups.AddToGroupAsync(Context.ConnectionId, groupName);
    }

    public async Task RemoveNodeEventsSubscriber(Guid id, int version)
    {
        var groupName = ActionHubConstants.GroupNames.NodeEventsById(id, version);
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, groupName);
    }

    #endregion Node Events

    #region Processing Events

    /// <summary>
    /// A string that is not a GUID is ignored without any reply, so the client cannot tell a bad id
    /// from a successful join.
    /// </summary>
    public async Task SetWatchProject(string args)
    {
        if (Guid.TryParse(args, out var id))
        {
            var groupName = ActionHubConstants.GroupNames.WorkProjectById(id);
            await Groups.AddToGroupAsync(Context.ConnectionId, groupName);
        }
    }

    public async Task SetUnwatchProject(string args)
    {
        if (Guid.TryParse(args, out var id))
        {
            var groupName = ActionHubConstants.GroupNames.WorkProjectById(id);
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, groupName);
        }
    }

    #endregion Processing Events

    #region Intelligence Events

    /// <summary>
    /// A null result from CheckAiSessionAccessAsync means no access, and the HubException message
    /// is what the client's invocation fails with. The group is named by the bare session GUID
    /// string, the same group BroadcastAiCallbackAsync targets.
    /// </summary>
    public async Task AddAiCallbackSubscriber(Guid sessionId)
    {
        var access = await CheckAiSessionAccessAsync(sessionId);
        if (access is null)
            throw new HubException("Access denied");

        await Groups.AddToGroupAsync(Context.ConnectionId, sessionId.ToString());
    }

    private Task SendAiCallbackAsync(Guid sessionId, object payload, CancellationToken cancellationToken = default)
        => BroadcastAiCallbackAsync(Clients, Context.ConnectionId, sessionId, payload, cancellationToken);

    /// <summary>
    /// Sends one payload on onAiCallbackEvent to the caller and to the session group minus the
    /// caller, so a caller that is also subscribed to its session gets a single copy. The two sends
    /// run concurrently and the returned task faults if either fails. Being internal and static, it
    /// can be reused by code holding an IHubCallerClients.
    /// </summary>
    internal static Task BroadcastAiCallbackAsync(
        IHubCallerClients clients,
        string connectionId,
        Guid sessionId,
        object payload,
        CancellationToken cancellationToken = default)
        => Task.WhenAll(
            clients.Caller.SendAsync("onAiCallbackEvent", payload, cancellationToken),
            clients.GroupExcept(sessionId.ToString(), connectionId).SendAsync("onAiCallbackEvent", payload, cancellationToken));

    /// <summary>
    /// Leaving runs no access check; it only removes the calling connection from the session group.
    /// </summary>
    public async Task RemoveAiCallbackSubscriber(Guid sessionId)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, sessionId.ToString());
    }

    /// <summary>
    /// Requires Reader access on the business process, evaluated for the current user with the
    /// connection's abort token; a denial throws, so the client sees "Access denied" rather than a
    /// silent no-op.
    /// </summary>
    public async Task SubscribeBusinessProcess(Guid businessProcessId)
    {
        if (Context.User == null)
            throw new HubException("Unauthorized");

        await using var scope = _scopeFactory.CreateAsyncScope();

        var accessEvaluationService = scope.ServiceProvider.GetRequiredService<IAccessEvaluationService>();

        if (!await accessEvaluationService.IsResourceAccessible(
                new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(Context.User),
                WelveLia.Shared.Enums.AccessRuleResourceType.BusinessProcess,
                WelveLia.Shared.Enums.AccessRole.Reader,
                businessProcessId.ToString(),
                Context.ConnectionAborted))
        {
            throw new HubException("Access denied");
        }

        await Groups.AddToGroupAsync(Context.ConnectionId, BusinessProcessGroup(businessProcessId));
    }

    public Task UnsubscribeBusinessProcess(Guid businessProcessId)
        => Groups.RemoveFromGroupAsync(Context.ConnectionId, BusinessProcessGroup(businessProcessId));

    /// <summary>
    /// The group key is "bp:" plus the GUID in its default lowercase hyphenated form; subscribe and
    /// unsubscribe both build it here, so the two strings always match.
    /// </summary>
    private static string BusinessProcessGroup(Guid businessProcessId)
        => $"bp:{businessProcessId}";

    #endregion Intelligence Events

    #region Migration Events

    public async Task AddMigrationEventsSubscriber()
    {
        await AddToGroupByNameAsync("migration_events");
    }

    public async Task RemoveMigrationEventsSubscriber()
    {
        await RemoveFromGroupByNameAsync("migration_events");
    }

    /// <summary>
    /// Unparsable ids are ignored silently, while a valid id without Reader access throws; only
    /// after the check does the connection join the per-map group.
    /// </summary>
    public async Task AddMapByIdEventsSubscriber(string mapId)
    {
        if (Guid.TryParse(mapId, out var id))
        {
            if (await CheckMapAccessAsync(id, WelveLia.Shared.Enums.AccessRole.Reader) is null)
                throw new HubException("Access denied");

            var groupName = ActionHubConstants.GroupNames.MapEventsById(id);
            await Groups.AddToGroupAsync(Context.ConnectionId, groupName);
        }
    }

    public async Task RemoveMapByIdEventsSubscriber(string mapId)
    {
        if (Guid.TryParse(mapId, out var id))
        {
            var groupName = ActionHubConstants.GroupNames.MapEventsById(id);
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, groupName);
        }
    }

    /// <summary>
    /// Failures are reported through an Error event to the caller instead of an exception, so the
    /// invocation itself completes normally; on success the caller gets JoinedGroup with the job id
    /// and the resolved group name.
    /// </summary>
    public async Task JoinProcessingGroup(string jobId)
    {
        try
        {
            if (string.IsNullOrEmpty(jobId))
            {
                await Clients.Caller.SendAsync("Error", new { message = "Task identifier not specified" });
                return;
            }

            // Create or use existing SignalR group for the task
            var groupName = ActionHubConstants.GroupNames.AiWizardJobById(jobId);
            await Groups.AddToGroupAsync(Context.ConnectionId, groupName);

            // Send confirmation
            await Clients.Caller.SendAsync("JoinedGroup", new { jobId, groupName });
        }
        catch (Exception)
        {
            await Clients.Caller.SendAsync("Error", new { message = "Error connecting to notification group" });
        }
    }

    /// <summary>
    /// Mirrors JoinProcessingGroup's replies (Error for a missing id, LeftGroup on success) but has
    /// no try/catch, so a failure in the group removal surfaces as a failed invocation.
    /// </summary>
    public async Task LeaveProcessingGroup(string jobId)
    {
        if (string.IsNullOrEmpty(jobId))
        {
            await Clients.Caller.SendAsync("Error", new { message = "Task identifier not specified" });
            return;
        }

        var groupName = ActionHubConstants.GroupNames.AiWizardJobById(jobId);
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, groupName);

        await Clients.Caller.SendAsync("LeftGroup", new { jobId, groupName });
    }

    /// <summary>
    /// Null or empty ids return without any reply, unlike the processing-group methods that send an
    /// Error event; the map export and PMM export group methods below behave the same way.
    /// </summary>
    public async Task JoinDiscoveryGroup(string contextId)
    {
        if (string.IsNullOrEmpty(contextId)) return;
        var groupName = ActionHubConstants.GroupNames.DiscoveryByContextId(contextId);
        await Groups.AddToGroupAsync(Context.ConnectionId, groupName);
    }

    public async Task LeaveDiscoveryGroup(string contextId)
    {
        if (string.IsNullOrEmpty(contextId)) return;
        var groupName = ActionHubConstants.GroupNames.DiscoveryByContextId(contextId);
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, groupName);
    }

    public async Task JoinMapExportGroup(string jobId)
    {
        if (string.IsNullOrEmpty(jobId)) return;
        var groupName = ActionHubConstants.GroupNames.MapExportJobById(jobId);
        await Groups.AddToGroupAsync(Context.ConnectionId, groupName);
    }

    public async Task LeaveMapExportGroup(string jobId)
    {
        if (string.IsNullOrEmpty(jobId)) return;
        var groupName = ActionHubConstants.GroupNames.MapExportJobById(jobId);
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, groupName);
    }

    public async Task JoinMapPmmExportGroup(string jobId)
    {
        if (string.IsNullOrEmpty(jobId)) return;
        var groupName = ActionHubConstants.GroupNames.MapPmmExportJobById(jobId);
        await Groups.AddToGroupAsync(Context.ConnectionId, groupName);
    }

    public async Task LeaveMapPmmExportGroup(string jobId)
    {
        if (string.IsNullOrEmpty(jobId)) return;
        var groupName = ActionHubConstants.GroupNames.MapPmmExportJobById(jobId);
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, groupName);
    }

    /// <summary>
    /// Relays a batch of map commands. It checks the caller against the role the batch needs, hands
    /// the batch to the hot-layer store, and on success forwards the accepted result to the other
    /// members of the map-branch presence group. A denied caller gets no reply at all.
    /// </summary>
    public async Task TrackCommands(
        string requestId,
        Guid mapId,
        Guid branchId,
        IReadOnlyCollection<BaseMapCommand> commands)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();

        var hotLayerStore = scope.ServiceProvider.GetRequiredService<IHotLayerStore>();
        // The null-forgiving operator relies on the class-level Authorize attribute having
        // admitted only authenticated users.
        var userDto = new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(Context.User!);

        // Each command's minimum role is OR-ed into one value starting from default(AccessRole),
        // and the access check receives that combined value; an empty batch asks for the default
        // role only.
        var minRoleForTracking = default(WelveLia.Shared.Enums.AccessRole);
        foreach (var command in commands)
        {
            minRoleForTracking |= command.GetMinAccessRoleToExecute();
        }

        var isAccessible = await scope.ServiceProvider
            .GetRequiredService<IAccessEvaluationService>()
            .IsResourceAccessible(
                userDto,
                WelveLia.Shared.Enums.AccessRuleResourceType.Map,
                minRoleForTracking,
                mapId.ToString(),
                Context.ConnectionAborted);

        if (!isAccessible) return;

        (long position, Guid accepted) versionResult;
        // Any exception from AcceptCommandsAsync, including cancellation, is caught and turned
        // into an onMapCommandRejected reply to the caller that echoes the request id, map and
        // branch ids, commands and author.
        try
        {
            versionResult = await hotLayerStore.AcceptCommandsAsync(
                mapId,
                branchId,
                commands,
                userDto.Id,
                "User",
                Context.ConnectionId,
                Context.ConnectionAborted);
        }
        catch
        {
            var caller = Clients.Caller;
            await caller.SendAsync("onMapCommandRejected", new
            {
                requestId,
                mapId,
                branchId,
                commands,
                author = new
                {
                    userId = userDto.Id,
                    connectionId = Context.ConnectionId,
                    createdAt = DateTimeOffset.UtcNow
                }
            }, Context.ConnectionAborted);
            return;
        }

        // Position and AcceptedBy come from the store's result; the author timestamp is taken on
        // this server at this moment, not supplied by the client.
        var response = new MapCommandResponse(
            RequestId: requestId,
            MapId: mapId,
            BranchId: branchId,
            AcceptedBy: versionResult.accepted,
            Position: versionResult.position,
            Commands: commands,
            Author: new CommandAuthor(userDto.Id, Context.ConnectionId, DateTimeOffset.UtcNow)
        );

        // Only other connections in the presence group for this exact map and branch receive it;
        // the sender gets no onMapCommandsApplied echo of its own batch.
        var others = Clients.OthersInGroup(ActionHubConstants.GroupNames.MapPresenceById(mapId, branchId));
        await others.SendAsync("onMapCommandsApplied", response, Context.ConnectionAborted);
    }

    /// <summary>
    /// Adds the caller to the map-branch presence group and registers its presence entry. It then
    /// sends back the roster of present users whose access evaluation is found and not expired. A
    /// caller without Reader access is ignored silently.
    /// </summary>
    public async Task JoinMapPresence(Guid mapId, Guid branchId)
    {
        var resourceAccessEvaluation = await CheckMapAccessAsync(mapId, WelveLia.Shared.Enums.AccessRole.Reader);

        if (resourceAccessEvaluation is null)
            return;

        var evaluationService = _scopeFactory
            .CreateScope()
            .ServiceProvider
            .GetRequiredService<IAccessEvaluationService>();

        await Groups.AddToGroupAsync(Context.ConnectionId, ActionHubConstants.GroupNames.MapPresenceById(mapId, branchId));

        var accessEvaluationByUserPresence = new List<WelveLia.Services.Interfaces.Core.Identity.Users.AccessEvaluationDto>();

        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();

        // Synchronous lookup by string user id; a user missing from the table shows as "Unknown
        // User" rather than failing the join.
        string getUserNameById(WelveLia.Services.Interfaces.Core.Identity.Users.UserDto userDto)
        {
            var user = dbContext.Users.FirstOrDefault(u => u.Id == userDto.Id.ToString());
            return user?.GetDisplayName() ?? "Unknown User";
        }

        // The caller's seat, before the users present are read: its updates find it, the others see it.
        await _presenceTracker.JoinMapAsync(mapId, branchId, Context.ConnectionId, new UserPresenceData { UserId = resourceAccessEvaluation.Id.ToString(), ConnectionId = Context.ConnectionId,
            UserName = getUserNameById(resourceAccessEvaluation), UserColor = GenerateUserColor(resourceAccessEvaluation.Id) }, Context.ConnectionAborted);
        // Read after the caller's own JoinMapAsync, so the roster includes the caller itself.
        var usersPresence = await _presenceTracker.GetUsersOnMapAsync(mapId, branchId, Context.ConnectionAborted);

        foreach (var presence in usersPresence)
        {
            var userGuid = Guid.Parse(presence.UserId);
            // Presence entries whose user row no longer exists are skipped here, so they get no
            // access evaluation and drop out of the roster below.
            var userResult = await dbContext.Users.FirstOrDefaultAsync(u => u.Id == presence.UserId);
            
            if (userResult == null) continue;
            accessEvaluationByUserPresence.Add(await evaluationService
                .GetAccessEvaluation(new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(userResult), WelveLia.Shared.Enums.AccessRuleResourceType.Map, mapId.ToString()));
        }

        // Each tracked entry becomes a view only if an access evaluation exists for its user id
        // and the role has not expired; an entry whose roleAccessExpiresAt lies one minute in the
        // past maps to null and is filtered out.
        var presenceViews = await Task.WhenAll(usersPresence
            .Select(async u =>
            {
                var view = MapToPresenceView(u);
                
                var accessEvaluation = accessEvaluationByUserPresence.FirstOrDefault(a => a.UserId == u.UserId);
                if (accessEvaluation == null || accessEvaluation.roleAccessExpiresAt < DateTimeOffset.UtcNow)
                    return null!;

                // The effective role and a fresh display name from the database overwrite whatever
                // the tracker stored for that user.
                view.CurrentUserRole = accessEvaluation.EffectiveRole;
                view.UserName = getUserNameById(new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto { Id = Guid.Parse(u.UserId) });
                return view;
            }));

        presenceViews = [.. presenceViews.Where(v => v != null)];

        // Only the caller receives the initial roster; the rest of the group is not told about the
        // new member by this method.
        await Clients.Caller.SendAsync("onPresenceInitialized", presenceViews, Context.ConnectionAborted);
    }

    /// <summary>
    /// Leaves both the SignalR group and the tracker entry, then sends onPresenceRemoved with the
    /// connection id to every other connection on the hub, not only to members of that map group.
    /// </summary>
    public async Task LeaveMapPresence(Guid mapId, Guid branchId)
    {
        var evalutation = await CheckMapAccessAsync(mapId, WelveLia.Shared.Enums.AccessRole.Reader);
        if (evalutation is null)
            return;
        
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, ActionHubConstants.GroupNames.MapPresenceById(mapId, branchId));
        await _presenceTracker.LeaveMapAsync(mapId, branchId, Context.ConnectionId, Context.ConnectionAborted);

        await Clients.Others.SendAsync("onPresenceRemoved", Context.ConnectionId, Context.ConnectionAborted);
    }

    /// <summary>
    /// Merges the client's partial update into the stored presence, where a null field keeps the
    /// current value. ChatMessage has three cases: null keeps the old message, an empty string
    /// clears it to null, anything else replaces it. A request with only Cursor set moves the
    /// cursor and leaves selections, viewport and chat as they were. LastUpdatedAt is refreshed on
    /// every call.
    /// </summary>
    public async Task UpdatePresence(Guid mapId, Guid branchId, PresenceUpdateRequest update)
    {
        var evaluation = await CheckMapAccessAsync(mapId, WelveLia.Shared.Enums.AccessRole.Reader);
        if (evaluation is null)
            return;

        var result = await _presenceTracker.UpdatePresenceAsync(
            mapId,
            branchId,
            Context.ConnectionId,
            current => current with
            {
                Cursor = update.Cursor != null
                    ? new(update.Cursor.X, update.Cursor.Y)
                    : current.Cursor,
                SelectedNodeIds = update.SelectedNodeIds ?? current.SelectedNodeIds,
                SelectedEdgeIds = update.SelectedEdgeIds ?? current.SelectedEdgeIds,
                Viewport = update.Viewport != null
                    ? new(update.Viewport.X, update.Viewport.Y, update.Viewport.Zoom)
                    : current.Viewport,
                ChatMessage = update.ChatMessage != null
                    ? string.IsNullOrEmpty(update.ChatMessage) ? null : update.ChatMessage
                    : current.ChatMessage,
                LastUpdatedAt = DateTimeOffset.UtcNow
            },
            Context.ConnectionAborted);

        // A null result from the tracker ends the call without a broadcast; otherwise the new
        // state goes to the group's other members, excluding the caller.
        if (result is null)
            return;

        var groupName = ActionHubConstants.GroupNames.MapPresenceById(mapId, branchId);
        var view = MapToPresenceView(result);

        await Clients.OthersInGroup(groupName).SendAsync("onPresenceUpdated", view);
    }

    /// <summary>
    /// Derives a hue from the GUID's hash code: the absolute value modulo 360 picks the hue, with
    /// saturation and lightness fixed. A hash of 1000 gives 1000 % 360 = 280 and the string
    /// "hsl(280, 70%, 50%)". A Guid's hash depends only on its value, so a user keeps one color
    /// across joins.
    /// </summary>
    private static string GenerateUserColor(Guid userId)
    {
        var hash = Math.Abs(userId.GetHashCode());
        var hue = (hash % 360);
        return $"hsl({hue}, 70%, 50%)";
    }

    /// <summary>
    /// The tracker returns every map-branch pair the connection was on; each gets a LeaveMapAsync
    /// and its own onPresenceRemoved broadcast, so a connection present on two branches produces
    /// two identical removal messages.
    /// </summary>
    private async Task CleanupPresenceOnDisconnect()
    {
        // Context.ConnectionAborted is already cancelled once the connection is gone, so the cleanup runs uncancelled.
        var mapBranchPairs = await _presenceTracker.RemoveConnectionFromAllMapsAsync(Context.ConnectionId, CancellationToken.None);
        
        foreach (var (mapId, branchId, _) in mapBranchPairs)
        {
            await _presenceTracker.LeaveMapAsync(mapId, branchId, Context.ConnectionId, CancellationToken.None);
            await Clients.Others.SendAsync("onPresenceRemoved", Context.ConnectionId, CancellationToken.None);
        }
    }

    /// <summary>
    /// The spread expressions copy both selection lists into new collections, so the view shares no
    /// list instance with the tracker's data; both lists must be non-null. A null cursor or
    /// viewport stays null in the view.
    /// </summary>
    private static ViewModels.ActionHub.UserPresenceView MapToPresenceView(WelveLia.Domain.ProcessModeling.Interfaces.UserPresenceData data) =>
        new()
        {
            UserId = data.UserId,
            ConnectionId = data.ConnectionId,

            UserName = data.UserName,
            UserColor = data.UserColor,
            AvatarUrl = data.AvatarUrl,

            Cursor = data.Cursor != null
                ? new CursorPositionView(data.Cursor.X, data.Cursor.Y)
                : null,
            SelectedNodeIds = [.. data.SelectedNodeIds],
            SelectedEdgeIds = [.. data.SelectedEdgeIds],
            Viewport = data.Viewport != null
                ? new ViewportStateView(data.Viewport.X, data.Viewport.Y, data.Viewport.Zoom)
                : null,

            ChatMessage = data.ChatMessage,

            LastUpdatedAt = data.LastUpdatedAt,
        };

    /// <summary>
    /// Brings a client's hot-layer state up to date from the merged snapshot and its version, or
    /// from the events after the client's last known position. Unlike the presence methods, missing
    /// access throws instead of returning silently.
    /// </summary>
    public async Task<HotLayerSyncResponse> SyncHotLayerEvents(
        Guid mapId,
        Guid branchId,
        string? lastKnownPosition,
        long lastKnownVersion)
    {
        var evaluation = await CheckMapAccessAsync(mapId, WelveLia.Shared.Enums.AccessRole.Reader);
        if (evaluation is null)
            throw new HubException("Access denied");

        using var scope = _scopeFactory.CreateScope();    
        var hotLayerStore = scope.ServiceProvider.GetRequiredService<IHotLayerStore>();

        var (snapshot, currentVersion) = await hotLayerStore.GetMergedSnapshotAsync(
            mapId,
            branchId,
            Context.ConnectionAborted);

        // With current version 12 and a client reporting 12, the reply carries IsFullSync with the
        // whole merged snapshot and no separate events; a client reporting 10 instead gets the
        // events loaded from its last known position.
        if (currentVersion <= lastKnownVersion)
        {
            // NewPosition echoes the client's position, or an empty string when it sent none; each
            // stored event becomes a DTO whose EventType is the runtime class name of the event.
            return new HotLayerSyncResponse(
                Events: Array.Empty<HotLayerEventDto>(),
                IsFullSync: true,
                CurrentVersion: currentVersion,
                NewPosition: lastKnownPosition ?? string.Empty,
                Snapshot: new()
                {
                    Position = snapshot.Position,
                    Version = snapshot.Version,
                    LastModifiedAt = snapshot.LastModifiedAt,
                    CommandCount = snapshot.CommandCount,
                    StoredEvents = snapshot.StoredEvents.Select(e => new HotLayerEventDto
                    {
                        Position = e.Position,
                        EventType = e.Event.GetType().Name,
                        EventData = e.Event,
                        Timestamp = e.StoredAt
                    }).ToList()
                }
            );
        }

        var events = await hotLayerStore.LoadEventsAsync(
            mapId,
            branchId,
            lastKnownPosition,
            Context.ConnectionAborted);

        var eventDtos = events.Select(e => new HotLayerEventDto
        {
            Position = e.Position,
            EventType = e.Event.GetType().Name,
            EventData = e.Event,
            Timestamp = e.StoredAt
        }).ToList();

        // NewPosition is the first loaded event's position when any were returned, otherwise the
        // client's own position or an empty string; Snapshot is null on this path.
        return new HotLayerSyncResponse(
            Events: eventDtos,
            IsFullSync: false,
            CurrentVersion: currentVersion,
            NewPosition: events.Count > 0 ? events[0].Position : lastKnownPosition ?? string.Empty,
            Snapshot: null
        );
    }

    #endregion Migration Events

    #region Intelligence

    /// <summary>
    /// Runs one AI chat turn for a session. The cheap rejections (blank message, bad session id, no
    /// access, rate limit) come before any state changes. The turn is then prepared, a cancellable
    /// generation and an activity are started, and one of three paths produces the answer: process
    /// description, map generation or the streaming orchestrator. Cancellation and failures finish
    /// the activity with a matching status before clients are told.
    /// </summary>
    public async Task SendIntelligenceMessage(IntelligenceHubRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Message))
            return;

        // An unparsable session id is answered on onAiCallbackEvent to the caller alone, since no
        // session group name can be formed from it.
        if (!Guid.TryParse(request.SessionId, out var sessionGuid))
        {
            await Clients.Caller.SendAsync("onAiCallbackEvent", new
            {
                messageId = Guid.NewGuid().ToString(),
                requestId = request.RequestId,
                sessionId = request.SessionId,
                type = (int)WelveLia.Domain.Gpt.Enums.AiCallbackType.Error,
                status = (int)WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Error,
                operations = Array.Empty<object>(),
                message = "Некорректный идентификатор сессии",
                reason = (int)WelveLia.Domain.Gpt.Enums.AiCallbackReason.InvalidRequest
            });
            return;
        }

        // No access means a silent return with no callback.
        var access = await CheckAiSessionAccessAsync(sessionGuid);
        if (access is null)
            return;

        var ownerId = new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(Context.User!).Id;
        // The limiter is keyed by the owner's user id, so the quota is shared across all of that
        // user's connections and sessions; a rejection carries the policy's message and reason.
        if (!_intelligenceRateLimiter.TryAcquire(ownerId.ToString()))
        {
            await Clients.Caller.SendAsync("onAiCallbackEvent", new
            {
                messageId = Guid.NewGuid().ToString(),
                requestId = request.RequestId,
                sessionId = request.SessionId,
                type = (int)WelveLia.Domain.Gpt.Enums.AiCallbackType.Error,
                status = (int)WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Error,
                operations = Array.Empty<object>(),
                message = IntelligenceRateLimitPolicy.Message,
                reason = IntelligenceRateLimitPolicy.Reason
            });
            return;
        }

        // messageId is parsed back into a GUID wherever a response id is needed, so this one value
        // names the AI response in the turn, the activity record and every callback.
        string messageId = Guid.NewGuid().ToString();
        var requestId = request.RequestId ?? Guid.NewGuid();
        var answerBuilder = new System.Text.StringBuilder();
        // Bumped once per non-empty content chunk and sent with each stream payload; on
        // cancellation it is handed to CancelAsync. After three content chunks it is 3.
        long answerVersion = 0;
        var cancellationToken = Context.ConnectionAborted;
        // Set once the generation handle exists; the catch blocks use it to decide whether the
        // activity must be finished. Failures before that point return without any status change
        // or client message.
        var ownsGeneration = false;
        Guid? branchLeafId = null;

        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var conversations = scope.ServiceProvider.GetRequiredService<WelveLia.Services.AiAssistant.Conversations.AiConversationService>();
            var session = await conversations.GetOwnedSessionAsync(sessionGuid, ownerId, cancellationToken);
            // The branch to answer on is the one named in the request, falling back to the
            // session's active leaf.
            branchLeafId = request.BranchLeafId ?? session.ActiveLeafMessageId;
            // Captured before the prepared turn may replace branchLeafId; persistence receives
            // this original value as the expected active leaf.
            var expectedActiveLeafId = branchLeafId;
            WelveLia.Services.AiAssistant.Conversations.AiConversationTurn turn;
            try
            {
                turn = await conversations.PrepareTurnAsync(
                    new WelveLia.Services.AiAssistant.Conversations.AiConversationTurnRequest(
                        sessionGuid,
                        ownerId,
                        Guid.Parse(messageId),
                        requestId,
                        request.Message,
                        request.Interaction?.Action ?? WelveLia.AI.Models.Interaction.AiInteractionAction.Message,
                        branchLeafId),
                    cancellationToken);
            }
            catch (WelveLia.Services.AiAssistant.Conversations.AiConversationTurnConflictException)
            {
                // A turn conflict is reported to the caller only and ends the call; no generation
                // or activity has been started yet, so there is nothing to finish.
                await Clients.Caller.SendAsync("onAiCallbackEvent", new
                {
                    messageId,
                    requestId,
                    sessionId = request.SessionId,
                    type = (int)WelveLia.Domain.Gpt.Enums.AiCallbackType.Error,
                    status = (int)WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Error,
                    operations = Array.Empty<object>(),
                    message = "Ответ отправлен в другую ветку диалога. Повторите запрос, чтобы продолжить текущую ветку.",
                    reason = (int)WelveLia.Domain.Gpt.Enums.AiCallbackReason.InvalidRequest
                });
                return;
            }
            // From here on, callbacks and persistence use the leaf named by the prepared turn.
            branchLeafId = turn.BranchLeafId;
            // The generation's token replaces ConnectionAborted for every later step, including
            // the streaming callback below.
            var generation = _generationCancellation.Begin(sessionGuid, Context.ConnectionAborted);
            ownsGeneration = true;
            cancellationToken = generation.Token;
            try
            {
                // If enabling synchronous cancellation fails, the handle is disposed before
                // rethrowing; ownsGeneration is already true, so the outer catch still finishes
                // the activity.
                turn = await conversations.EnableSynchronousCancellationAsync(
                    sessionGuid,
                    Guid.Parse(messageId),
                    cancellationToken);
            }
            catch
            {
                generation.Dispose();
                throw;
            }
            // A turn already cancelled during setup goes straight to the cancellation handler
            // without calling BeginAsync.
            CancellationPolicy.ThrowIfCanceled(cancellationToken);
            await scope.ServiceProvider.GetRequiredService<WelveLia.Services.AiAssistant.AiChatActivityService>()
                .BeginAsync(
                    sessionGuid,
                    ownerId,
                    requestId,
                    cancellationToken,
                    Guid.Parse(messageId));

            // Process-description requests are handled entirely by RunProcessDescriptionAsync,
            // which persists and announces its own result.
            if (request.Interaction?.Action == WelveLia.AI.Models.Interaction.AiInteractionAction.DescribeProcess)
            {
                await RunProcessDescriptionAsync(
                    scope.ServiceProvider,
                    conversations,
                    request,
                    request.Interaction,
                    sessionGuid,
                    messageId,
                    branchLeafId,
                    expectedActiveLeafId,
                    requestId,
                    cancellationToken);
                return;
            }

            if (request.Interaction?.Action == WelveLia.AI.Models.Interaction.AiInteractionAction.GenerateMap)
            {
                // Map generation yields one MapGenerationBlock recording the new map, branch and
                // operation count; the blocks are stored as JSON with the message and sent only if
                // persistence confirms this response.
                var generator = scope.ServiceProvider.GetRequiredService<WelveLia.AI.Services.MapGeneration.MapGenerationService>();
                var generationContext = new WelveLia.AI.Models.Interaction.AiRequestContext();
                generationContext.Initialize(new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(Context.User!), request.Interaction, request.Message);
                var generated = await generator.GenerateAsync(generationContext, cancellationToken);
                var generatedBlocks = new AiBlock[] { new MapGenerationBlock { MapId = generated.MapId, BranchId = generated.BranchId, OperationCount = generated.Operations.Count } };
                var generatedPersisted = await PersistIntelligenceResponseAsync(
                    scope.ServiceProvider,
                    conversations,
                    sessionGuid,
                    ownerId,
                    requestId,
                    messageId,
                    branchLeafId,
                    expectedActiveLeafId,
                    generated.Message,
                    SerializeBlocksForStorage(generatedBlocks));
                // A false result means the activity did not record this response as completed, so
                // no completion callback goes out.
                if (!generatedPersisted)
                {
                    return;
                }

                await SendAiCallbackAsync(sessionGuid, new
                {
                    messageId,
                    requestId,
                    sessionId = request.SessionId,
                    type = (int)WelveLia.Domain.Gpt.Enums.AiCallbackType.Message,
                    leafId = branchLeafId,
                    status = (int)WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Completed,
                    operations = Array.Empty<object>(),
                    message = generated.Message,
                    blocks = generatedBlocks,
                    reason = (int)WelveLia.Domain.Gpt.Enums.AiCallbackReason.Success
                }, cancellationToken);
                return;
            }

            // The orchestrator calls the delegate once per streamed chunk. Content chunks are
            // appended to the answer and bump answerVersion before the cancellation check, and
            // every chunk, content or not, is forwarded to the caller and the session group.
            var orchestrator = scope.ServiceProvider.GetRequiredService<WelveLia.AI.Services.Intelligence.IntelligenceChatOrchestrator>();
            var result = await orchestrator.ExecuteAsync(
                request,
                Context.User!,
                request.ResolvedSiteLanguage,
                chunk =>
                {
                    try
                    {
                        if (chunk.IsContent && !string.IsNullOrEmpty(chunk.Content))
                        {
                            answerBuilder.Append(chunk.Content);
                            answerVersion++;
                            CancellationPolicy.ThrowIfCanceled(cancellationToken);
                        }

                        // The send is not awaited, so the callback returns at once; only
                        // exceptions thrown synchronously reach the catch below, and a send that
                        // fails later is not observed here.
                        _ = SendAiCallbackAsync(
                            sessionGuid,
                            WelveLia.Services.Intelligence.AiResponseStreamPayload.Build(
                                chunk,
                                request.SessionId,
                                messageId,
                                branchLeafId,
                                requestId,
                                answerVersion),
                            cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so it stops the orchestrator; any other failure
                        // to send is only logged and streaming continues.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Не удалось отправить streaming-callback для сессии {SessionId}", sessionGuid);
                    }
                },
                cancellationToken);
            // Once the orchestrator finishes, the handle is disposed and ownership dropped; from
            // here on an exception leaves through the catch blocks without finishing the activity.
            CancellationPolicy.ThrowIfCanceled(cancellationToken);
            generation.Dispose();
            ownsGeneration = false;

            var blocks = BuildResponseBlocks(result);

            // Operation results from tool calls are attached under the "operation" key to the
            // ToolCallBlock with the same call id; a call whose result is not an AiOperation, or
            // that has no matching block, is dropped.
            foreach (var call in result.ToolCalls.Where(t => t.Type == WelveLia.Domain.Gpt.Enums.AiCallbackType.OperationsResult && t.ToolCallResult is not null))
            {
                if (call.ToolCallResult is not WelveLia.Application.DTOs.Gpt.AiOperation op)
                    continue;
                
                // Add to the appropriate block if it exists
                var matchingBlock = blocks.FirstOrDefault(b => b is ToolCallBlock tc && tc.ToolCallId == call.CallId);
                if (matchingBlock is ToolCallBlock toolCallBlock)
                {
                    (toolCallBlock as ToolCallBlock)!.Payload["operation"] = op;
                }
            }

            // If the token reports cancellation at this point, the cancel marker is appended once
            // (the Contains check prevents a second copy) and the partial answer goes out as
            // Cancelled without being persisted.
            if (CancellationPolicy.IsCanceled(cancellationToken) &&
                !answerBuilder.ToString().Contains(cancelledMarker, StringComparison.Ordinal))
                answerBuilder.Append(cancelledMarker);
            if (CancellationPolicy.IsCanceled(cancellationToken))
            {
                await SendAiCallbackAsync(sessionGuid, new
                {
                    messageId,
                    requestId,
                    sessionId = request.SessionId,
                    type = (int)WelveLia.Domain.Gpt.Enums.AiCallbackType.Message,
                    leafId = branchLeafId,
                    status = (int)WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Cancelled,
                    operations = Array.Empty<object>(),
                    message = answerBuilder.ToString(),
                    reason = (int)WelveLia.Domain.Gpt.Enums.AiCallbackReason.Success
                });
                return;
            }
            
            // Persist the rendered message blocks — the client renderer reads the
            // typed blocks, not the prose, so a persisted turn must keep them.
            var persisted = await PersistIntelligenceResponseAsync(
                scope.ServiceProvider,
                conversations,
                sessionGuid,
                ownerId,
                requestId,
                messageId,
                branchLeafId,
                expectedActiveLeafId,
                result.Message,
                SerializeBlocksForStorage(blocks));
            // A false result ends the call without a completion callback.
            if (!persisted)
            {
                return;
            }

            // Send final response - STABLE contract: always message with blocks
            await SendAiCallbackAsync(sessionGuid, new
            {
                messageId,
                requestId,
                sessionId = request.SessionId,
                type = (int)WelveLia.Domain.Gpt.Enums.AiCallbackType.Message,
                leafId = branchLeafId,
                blocks,
                status = (int)WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Completed,
                operations = Array.Empty<object>(),
                message = result.Message,
                reason = (int)WelveLia.Domain.Gpt.Enums.AiCallbackReason.Success
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Without ownership, for example when the connection aborted before the generation
            // began, the call simply ends.
            if (!ownsGeneration)
                return;
            try
            {
                // The activity is marked Cancelled first; when the returned status does not match
                // this request, the call stops and neither the conversation nor the clients are
                // touched.
                var statusSent = await FinishAiActivityAsync(
                    sessionGuid,
                    ownerId,
                    requestId,
                    messageId,
                    WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Cancelled);
                if (!statusSent)
                    return;

                // A new scope is needed because the try block's scope was disposed on leaving it,
                // and CancellationToken.None is used because the turn's token is already
                // cancelled.
                await using var cancelScope = _scopeFactory.CreateAsyncScope();
                await cancelScope.ServiceProvider
                    .GetRequiredService<WelveLia.Services.AiAssistant.Conversations.AiConversationService>()
                    .CancelAsync(sessionGuid, Guid.Parse(messageId), answerVersion, CancellationToken.None);

                // The marker is appended only if the streamed text does not already contain it, so
                // the final Cancelled message carries it exactly once.
                if (!answerBuilder.ToString().Contains(cancelledMarker, StringComparison.Ordinal))
                    answerBuilder.Append(cancelledMarker);

                await SendAiCallbackAsync(sessionGuid, new
                {
                    messageId,
                    requestId,
                    sessionId = request.SessionId,
                    type = (int)WelveLia.Domain.Gpt.Enums.AiCallbackType.Message,
                    leafId = branchLeafId,
                    status = (int)WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Cancelled,
                    operations = Array.Empty<object>(),
                    message = answerBuilder.ToString(),
                    reason = (int)WelveLia.Domain.Gpt.Enums.AiCallbackReason.Success
                });
            }
            catch (Exception cancelError)
            {
                _logger.LogError(cancelError, "Не удалось корректно остановить AI-ход {MessageId}", messageId);
            }
        }
        catch (Exception ex)
        {
            // Errors are always logged, but clients hear about them only when this call owns the
            // generation and the activity accepts the Failed status.
            _logger.LogError(ex, "Ошибка обработки SendIntelligenceMessage");

            if (!ownsGeneration)
                return;

            // The user-facing text is computed before the status update, which sits in its own try
            // so that a failure there is logged and ends the call instead of propagating.
            var errorMessage = FormatIntelligenceError(ex);
            bool statusSent;
            try
            {
                statusSent = await FinishAiActivityAsync(
                    sessionGuid,
                    ownerId,
                    requestId,
                    messageId,
                    WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Failed);
            }
            catch (Exception statusError)
            {
                _logger.LogError(statusError, "Не удалось обновить статус активного AI-хода {MessageId}", messageId);
                return;
            }

            if (!statusSent)
                return;

            var errorCallback = new
            {
                messageId,
                requestId,
                sessionId = request.SessionId,
                type = (int)WelveLia.Domain.Gpt.Enums.AiCallbackType.Error,
                status = (int)WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Error,
                operations = Array.Empty<object>(),
                message = errorMessage,
                reason = (int)WelveLia.Domain.Gpt.Enums.AiCallbackReason.ProcessingError
            };

            await SendAiCallbackAsync(sessionGuid, errorCallback);
        }
    }

    /// <summary>
    /// Null or empty block lists become null, so turns without blocks store no JSON; otherwise the
    /// list is serialized with AiBlocksJsonOptions. An empty list and the explicit null passed by
    /// RunProcessDescriptionAsync therefore look the same in storage.
    /// </summary>
    internal static string? SerializeBlocksForStorage(IReadOnlyList<AiBlock>? blocks)
        => blocks is { Count: > 0 }
            ? System.Text.Json.JsonSerializer.Serialize(blocks, AiBlocksJsonOptions)
            : null;

    /// <summary>
    /// Stored block JSON uses camel-case names and leaves out null properties.
    /// </summary>
    internal static readonly System.Text.Json.JsonSerializerOptions AiBlocksJsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Builds the request context from the user, interaction and message, streams progress steps to
    /// the caller and the session group, and persists the final message without blocks. The
    /// completion it sends has a payload shape (parentMessageId, stage, commands, authorRole) that
    /// differs from the main chat path's.
    /// </summary>
    private async Task RunProcessDescriptionAsync(
        IServiceProvider services,
        WelveLia.Services.AiAssistant.Conversations.AiConversationService conversations,
        IntelligenceHubRequest request,
        WelveLia.AI.Models.Interaction.AiInteractionContext interaction,
        Guid sessionId,
        string messageId,
        Guid? branchLeafId,
        Guid? expectedActiveLeafId,
        Guid requestId,
        CancellationToken cancellationToken)
    {
        var descriptionService = services.GetRequiredService<WelveLia.AI.Services.ProcessDescriptions.ProcessDescriptionService>();
        var descriptionContext = new WelveLia.AI.Models.Interaction.AiRequestContext();
        descriptionContext.Initialize(
            new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(Context.User!),
            interaction,
            request.Message);
        // Mutations are allowed only when the interaction's action is ApplyDescriptionChanges.
        var allowMutations = interaction.Action == WelveLia.AI.Models.Interaction.AiInteractionAction.ApplyDescriptionChanges;
        // Progress<T> runs its handler on the synchronization context captured at construction, or
        // on the thread pool when there is none, so progress sends may overlap the service's work.
        // Each send is fire-and-forget, and a synchronous failure is only logged at debug level.
        var descriptionProgress = new Progress<WelveLia.AI.Models.Interaction.AiOperationProgress>(step =>
        {
            try
            {
                _ = SendAiCallbackAsync(
                    sessionId,
                    WelveLia.Services.Intelligence.AiProgressPayload.Build(
                        step,
                        request.SessionId,
                        messageId,
                        branchLeafId,
                        requestId),
                    cancellationToken);
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "Не удалось отправить ход операции {Operation}", step.Operation);
            }
        });
        var descriptionResult = await descriptionService.ExecuteAsync(
            descriptionContext,
            allowMutations,
            descriptionProgress,
            cancellationToken);
        // The owner id is read again from the connection's user; blocksJson is null, so the stored
        // turn holds prose only.
        var persisted = await PersistIntelligenceResponseAsync(
            services,
            conversations,
            sessionId,
            new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(Context.User!).Id,
            requestId,
            messageId,
            branchLeafId,
            expectedActiveLeafId,
            descriptionResult.Message,
            blocksJson: null);
        if (!persisted)
        {
            return;
        }

        await SendAiCallbackAsync(sessionId, new
        {
            messageId,
            requestId,
            parentMessageId = branchLeafId,
            sessionId = request.SessionId,
            status = (int)WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Completed,
            stage = 2,
            commands = Array.Empty<object>(),
            message = descriptionResult.Message,
            authorRole = 2
        }, cancellationToken);
    }

    /// <summary>
    /// Completes the response through the activity service, handing it a delegate that writes the
    /// message, blocks and branch data via CompleteAsync. CancellationToken.None keeps a disconnect
    /// from interrupting the write. The result counts as persisted only when the returned status is
    /// Completed and its ResponseId is this response; any other response id yields false, and
    /// callers then send nothing.
    /// </summary>
    private static async Task<bool> PersistIntelligenceResponseAsync(
        IServiceProvider services,
        WelveLia.Services.AiAssistant.Conversations.AiConversationService conversations,
        Guid sessionId,
        Guid ownerId,
        Guid requestId,
        string messageId,
        Guid? branchLeafId,
        Guid? expectedActiveLeafId,
        string message,
        string? blocksJson)
    {
        var responseId = Guid.Parse(messageId);

        var statusDto = await services.GetRequiredService<WelveLia.Services.AiAssistant.AiChatActivityService>()
            .CompleteResponseAsync(
                sessionId,
                ownerId,
                requestId,
                responseId,
                responseId,
                cancellationToken => conversations.CompleteAsync(
                    sessionId,
                    responseId,
                    branchLeafId,
                    message,
                    blocksJson,
                    expectedActiveLeafId,
                    cancellationToken),
                CancellationToken.None);

        return statusDto.Status == WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Completed
            && statusDto.ResponseId == responseId;
    }
    
    /// <summary>
    /// Opens its own scope because it is called from catch blocks after the try block's scope has
    /// been disposed, and passes CancellationToken.None since the turn's token may already be
    /// cancelled. Returns true only when the recorded request id is this request and the stored
    /// status equals the one requested.
    /// </summary>
    private async Task<bool> FinishAiActivityAsync(
        Guid sessionId,
        Guid ownerId,
        Guid requestId,
        string messageId,
        WelveLia.Domain.Gpt.Enums.AiCallbackStatus status)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();
        var activity = scope.ServiceProvider
            .GetRequiredService<WelveLia.Services.AiAssistant.AiChatActivityService>();
        var statusDto = await activity.FinishAsync(
            sessionId,
            ownerId,
            requestId,
            status,
            ct: CancellationToken.None,
            responseId: Guid.Parse(messageId));
        return statusDto.RequestId == requestId && statusDto.Status == status;
    }

    /// <summary>
    /// Blocks come in a fixed order: one TextBlock with the message after GRAPH and COMPARISON
    /// markers are cut out, then graph blocks, then comparison blocks, then an ActionsBlock if the
    /// response suggests any actions. GRAPH markers are removed first, so the comparison pass scans
    /// text already free of them.
    /// </summary>
    private List<AiBlock> BuildResponseBlocks(WelveLia.AI.Models.Intelligence.IntelligenceResponse response)
    {
        // Extract graph markers from message and create GraphBlocks
        var message = response.Message;
        var graphBlocks = ExtractGraphBlocks(ref message);
        // Strip out COMPARISON markers + create ComparisonBlock entries.
        var comparisonBlocks = ExtractComparisonBlocks(ref message);

        var blocks = new List<AiBlock> { new TextBlock { Content = message } };
        blocks.AddRange(graphBlocks);
        blocks.AddRange(comparisonBlocks);

        if (response.SuggestedActions is { Count: > 0 })
        {
            // Each suggested action becomes a primary-style button whose Id is the action type;
            // parameter values are serialized to JsonElement, and a null parameter dictionary
            // leaves Payload null.
            blocks.Add(new ActionsBlock
            {
                Actions = response.SuggestedActions
                    .Select(action => new AiActionButton
                    {
                        Id = action.ActionType,
                        Label = action.Label,
                        Style = "primary",
                        Payload = action.Parameters?.ToDictionary(
                            kvp => kvp.Key,
                            kvp => System.Text.Json.JsonSerializer.SerializeToElement(kvp.Value))
                    })
                    .ToList()
            });
        }
        
        return blocks;
    }

    /// <summary>
    /// Scans for each GRAPH marker, removes it from the text and keeps a GraphBlock when its JSON
    /// gives a contextId. After every removal the search restarts from the beginning of the
    /// shortened text. A marker without a closing --&gt; stops the scan and stays in the text
    /// together with everything after it.
    /// </summary>
    private List<GraphBlock> ExtractGraphBlocks(ref string text)
    {
        var blocks = new List<GraphBlock>();
        var marker = "<!--GRAPH:";
        var endMarker = "-->";
        
        var startIdx = text.IndexOf(marker, StringComparison.Ordinal);
        while (startIdx >= 0)
        {
            var contentStart = startIdx + marker.Length;
            var endIdx = text.IndexOf(endMarker, contentStart, StringComparison.Ordinal);
            if (endIdx < 0) break;
            
            var json = text[contentStart..endIdx];
            
            try
            {
                // A missing contextId makes deserialization throw, because the record marks it
                // required, and lands in the JsonException catch; an explicit null contextId
                // parses but adds no block. Either way the marker is still removed below.
                // GraphType defaults to "dfg" and Config to a new GraphDisplayConfig.
                var parsed = System.Text.Json.JsonSerializer.Deserialize<GraphBlockMarker>(json, CamelCaseJsonOptions);
                if (parsed?.ContextId is not null)
                {
                    blocks.Add(new GraphBlock
                    {
                        ContextId = parsed.ContextId,
                        GraphType = parsed.GraphType ?? "dfg",
                        Title = parsed.Title,
                        Config = parsed.Config ?? new GraphDisplayConfig()
                    });
                }
            }
            catch (System.Text.Json.JsonException ex)
            {
                _logger.LogWarning(ex, "Невалидный JSON в маркере GRAPH: {Json}", json);
            }
            
            // The removed span runs from the marker start through the end of -->. For
            // A<!--GRAPH:{"contextId":"c1"}-->B, startIdx is 1, contentStart is 11, the
            // 18-character JSON ends at endIdx 29, and Remove(1, 29 + 3 - 1) drops 31 characters,
            // leaving "AB".
            text = text.Remove(startIdx, endIdx + endMarker.Length - startIdx);
            startIdx = text.IndexOf(marker, StringComparison.Ordinal);
        }
        
        return blocks;
    }

    /// <summary>
    /// Strips <c>&lt;!--COMPARISON:{json}--&gt;</c> markers from the message and
    /// emits a <see cref="ComparisonBlock"/> for each. Keeps the rendered prose
    /// clean while letting the chat panel below pick up the comparison id and
    /// render the diff viewer inline.
    /// </summary>
    private List<ComparisonBlock> ExtractComparisonBlocks(ref string text)
    {
        // Uses the same scan-and-remove loop as ExtractGraphBlocks, but a block is kept only when
        // comparisonId, baselineSnapshotId and candidateSnapshotId are all present; a marker
        // lacking either snapshot id is removed with no block. Mode defaults to "drift".
        var blocks = new List<ComparisonBlock>();
        var marker = "<!--COMPARISON:";
        var endMarker = "-->";

        var startIdx = text.IndexOf(marker, StringComparison.Ordinal);
        while (startIdx >= 0)
        {
            var contentStart = startIdx + marker.Length;
            var endIdx = text.IndexOf(endMarker, contentStart, StringComparison.Ordinal);
            if (endIdx < 0) break;

            var json = text[contentStart..endIdx];

            try
            {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<ComparisonBlockMarker>(json, CamelCaseJsonOptions);
                if (parsed?.ComparisonId is not null
                    && parsed.BaselineSnapshotId is not null
                    && parsed.CandidateSnapshotId is not null)
                {
                    blocks.Add(new ComparisonBlock
                    {
                        ComparisonId = parsed.ComparisonId,
                        BaselineSnapshotId = parsed.BaselineSnapshotId,
                        CandidateSnapshotId = parsed.CandidateSnapshotId,
                        Title = parsed.Title,
                        Mode = parsed.Mode ?? "drift",
                    });
                }
            }
            catch (System.Text.Json.JsonException ex)
            {
                _logger.LogWarning(ex, "Невалидный JSON в маркере COMPARISON: {Json}", json);
            }

            text = text.Remove(startIdx, endIdx + endMarker.Length - startIdx);
            startIdx = text.IndexOf(marker, StringComparison.Ordinal);
        }

        return blocks;
    }

    /// <summary>
    /// Target for GRAPH marker JSON; the required ContextId makes JSON without contextId throw
    /// JsonException when deserialized.
    /// </summary>
    private sealed record GraphBlockMarker
    {
        public required string ContextId { get; init; }
        public string? GraphType { get; init; }
        public string? Title { get; init; }
        public GraphDisplayConfig? Config { get; init; }
    }

    /// <summary>
    /// Target for COMPARISON marker JSON; only ComparisonId is required at deserialization, and the
    /// two snapshot ids are checked afterwards.
    /// </summary>
    private sealed record ComparisonBlockMarker
    {
        public required string ComparisonId { get; init; }
        public string? BaselineSnapshotId { get; init; }
        public string? CandidateSnapshotId { get; init; }
        public string? Title { get; init; }
        public string? Mode { get; init; }
    }

    /// <summary>
    /// Maps provider exceptions and any domain failures to a user-actionable
    /// message. Known statuses (4xx) come with a specific recovery hint;
    /// other exceptions fall back to a generic prompt to retry.
    /// </summary>
    private static string FormatIntelligenceError(Exception exception)
    {
        if (exception is System.ClientModel.ClientResultException clientResultException)
        {
            var statusCode = clientResultException.Status;
            var message = clientResultException.Message ?? "";

            // The memory check comes first and applies whatever the status code is.
            if (message.Contains("requires more system memory", StringComparison.OrdinalIgnoreCase))
                return "AI-модель требует больше памяти, чем доступно на сервере. Выберите другую модель в настройках.";

            // Arms are tried in order, so 401, 403, 404, 429 and 402 get their fixed text before
            // the 5xx guard, and 402 shares the generic retry wording. A 503 reaches the
            // provider-availability text with the code in it, while a 400 falls through to the
            // last arm.
            return statusCode switch
            {
                401 or 403 => "Ошибка авторизации AI-сервиса. Проверьте API-ключ в настройках.",
                404 => "AI-модель не найдена. Проверьте название модели в настройках.",
                429 => "Превышен лимит запросов к AI-сервису. Подождите и попробуйте снова.",
                402 => $"Ошибка AI-сервиса (HTTP {statusCode}). Попробуйте ещё раз.",
                _ when statusCode >= 500 => $"AI-сервис вернул ошибку (HTTP {statusCode}). Проверьте доступность провайдера.",
                _ => $"Ошибка AI-сервиса (HTTP {statusCode}). Попробуйте ещё раз."
            };
        }

        // Configuration failures are recognized by a substring of the InvalidOperationException
        // message; any other exception gets the generic retry text.
        if (exception is InvalidOperationException ioe && ioe.Message.Contains("AI не сконфигурирован"))
            return "AI-ассистент не настроен. Настройте его в разделе «Управление процессами → AI Ассистент».";

        return "Произошла ошибка при обработке запроса. Попробуйте ещё раз.";
    }

    /// <summary>
    /// Handles the operator-connection form sent as a chat action. It validates three fields, runs
    /// ConnectOperatorTool inside a session generation and activity, persists the text result on
    /// the session's active leaf, and broadcasts it. Its replies use the stage and authorRole shape
    /// of the process-description completion.
    /// </summary>
    private async Task HandleConnectOperatorFormAsync(UserActionEvent actionEvent, Guid sessionGuid)
    {
        var messageId = Guid.NewGuid().ToString();
        var requestId = actionEvent.RequestId ?? Guid.NewGuid();
        var cancellationToken = Context.ConnectionAborted;
        var ownerId = new WelveLia.Services.Interfaces.Core.Identity.Users.UserDto(Context.User!).Id;
        var prepared = false;

        try
        {
            // A null Values dictionary yields empty strings, which the check below rejects.
            var name = actionEvent.Values?.GetValueOrDefault("name").GetString() ?? "";
            var baseUrl = actionEvent.Values?.GetValueOrDefault("baseUrl").GetString() ?? "";
            var pat = actionEvent.Values?.GetValueOrDefault("pat").GetString() ?? "";

            // Missing fields get an error sent to the caller alone; no activity has been started,
            // so none needs finishing.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(pat))
            {
                await Clients.Caller.SendAsync("onAiCallbackEvent", new
                {
                    messageId,
                    requestId,
                    sessionId = sessionGuid.ToString(),
                    status = (int)WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Error,
                    message = "Заполните все обязательные поля: название, URL и токен.",
                    authorRole = 2
                }, cancellationToken);
                return;
            }

            await using var scope = _scopeFactory.CreateAsyncScope();
            var conversations = scope.ServiceProvider
                .GetRequiredService<WelveLia.Services.AiAssistant.Conversations.AiConversationService>();
            var session = await conversations.GetOwnedSessionAsync(sessionGuid, ownerId, cancellationToken);
            // Set right after ownership of the session is confirmed; before that point, failures
            // answer only the caller and leave the activity untouched.
            prepared = true;
            // Disposed when the try block ends; its token replaces the connection token for the
            // activity, the tool call and the final send.
            using var generation = _generationCancellation.Begin(sessionGuid, Context.ConnectionAborted);
            cancellationToken = generation.Token;

            await scope.ServiceProvider
                .GetRequiredService<WelveLia.Services.AiAssistant.AiChatActivityService>()
                .BeginAsync(
                    sessionGuid,
                    ownerId,
                    requestId,
                    cancellationToken,
                    Guid.Parse(messageId));

            var tool = scope.ServiceProvider
                .GetRequiredService<WelveLia.AI.Tools.ConnectOperatorTool>();

            var result = await tool.ConnectOperator(name, baseUrl, pat, cancellationToken);

            var blocks = new List<AiBlock> { new TextBlock { Content = result } };
            // The session's active leaf serves both as the branch to write on and as the expected
            // active leaf.
            var persisted = await PersistIntelligenceResponseAsync(
                scope.ServiceProvider,
                conversations,
                sessionGuid,
                ownerId,
                requestId,
                messageId,
                session.ActiveLeafMessageId,
                session.ActiveLeafMessageId,
                result,
                SerializeBlocksForStorage(blocks));
            if (!persisted)
            {
                return;
            }

            await SendAiCallbackAsync(sessionGuid, new
            {
                messageId,
                requestId,
                sessionId = sessionGuid.ToString(),
                status = (int)WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Completed,
                stage = 2,
                commands = Array.Empty<object>(),
                message = result,
                authorRole = 2,
                blocks
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation marks the activity Cancelled when it was prepared, and sends no
            // callback.
            if (prepared)
                await FinishAiActivityAsync(
                    sessionGuid,
                    ownerId,
                    requestId,
                    messageId,
                    WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Cancelled);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка HandleConnectOperatorFormAsync");
            // When prepared, the Failed status must be accepted before anyone is told, and the
            // error then goes to the caller and the session group; unprepared failures go to the
            // caller only. The text includes the exception's message.
            if (prepared &&
                !await FinishAiActivityAsync(
                    sessionGuid,
                    ownerId,
                    requestId,
                    messageId,
                    WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Failed))
                return;

            var callback = new
            {
                messageId,
                requestId,
                sessionId = sessionGuid.ToString(),
                status = (int)WelveLia.Domain.Gpt.Enums.AiCallbackStatus.Error,
                message = "Ошибка подключения: " + ex.Message,
                authorRole = 2
            };
            if (prepared)
                await SendAiCallbackAsync(sessionGuid, callback);
            else
                await Clients.Caller.SendAsync("onAiCallbackEvent", callback);
        }
    }

    #endregion Intelligence
}
