/*
 * Writes security audit records and serves paged, filtered listings of them. On the write path,
 * LogInfo, LogWarning and LogError choose a severity and call Log. Log fills a per-call context
 * from the HTTP request and the acting user, then saves one record with JSON-serialized values. On
 * the read path, GetSecurityRecords chains search, filters, sorting and pagination, then counts
 * the matches and gathers the distinct values shown as filter options. The string constants tie
 * request filter keys, sort columns and the response filter dictionary to the same names.
 */
using System.Linq.Expressions;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Infrastructure.Identity;
using WelveLia.Models.Audit;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity;
using UAParser;
using WelveLia.Application.Interfaces.Core.Utilits;

namespace WelveLia.Services.Audit;

/// <summary>
/// Reads and writes only the SecurityRecords set of the audit context. User identity comes from the
/// user manager and the sessions service, and request details come from the current HTTP context,
/// which may be absent.
/// </summary>
internal sealed class SecurityAuditService(
    AuditDbContext auditContext,
    IDateTimeProvider timeProvider,
    UserManager<ApplicationUser> userManager,
    IUserSessionsService userSessionsService,
    IHttpContextAccessor httpContextAccessor
    ) : ISecurityAuditService, IScopedService
{
    /// <summary>
    /// Holds one Log call's data. Severity and Args must be set at construction. The collector
    /// methods fill the remaining properties, which stay null when there is no HTTP context, no
    /// authenticated user or no usable header.
    /// </summary>
    private sealed class SecurityLogContext<TAction>
        where TAction : struct, Enum
    {
        public required ImportanceLevel Severity { get; init; }
        public required SecurityLogArguments<TAction> Args { get; init; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public Guid? SessionId { get; set; }
        public Guid? RequestId { get; set; }
        public string WebClient { get; set; }
        public IPAddress IpAddress { get; set; }
    }

    /// <summary>
    /// These names are the accepted filter keys and sort columns. Id is accepted only for sorting,
    /// and timestamp is filterable but gets no entry in the response filter options.
    /// </summary>
    private const string IdentifierField = "id";
    private const string ActionField = "action";
    private const string SeverityField = "severity";
    private const string UsernameField = "username";
    private const string ResourceField = "resource";
    private const string IpAddressField = "ipAddress";
    private const string WebClientField = "webClient";
    private const string TimestampField = "timestamp";
    private const string SessionIdField = "sessionId";
    private const string RequestIdField = "requestId";
    private const string ResourceIdField = "resourceId";
    private const string ActionResultField = "actionResult";

    public async Task<AuditSecurityRecordsResponse> GetSecurityRecords(AuditSecurityRecordsRequest request, CancellationToken cancellationToken = default)
    {
        // Free-text search is matched against the stored user name only.
        var query = auditContext.SecurityRecords
            .ApplySearch(request, record => record.UserName);

        query = ApplyFilters(query, request);

        // Only id and timestamp map to sort keys, and any other column name reaching the switch
        // throws NotSupportedException.
        var data = await query
            .ApplySorting(request, column => column switch
            {
                IdentifierField => record => record.Id,
                TimestampField => record => record.TimeStamp,
                _ => throw new NotSupportedException(),
            })
            .ApplyPagination(request)
            .Select(record => new AuditSecurityRecordDto
            {
                Id = record.Id,
                Action = record.Action,
                UserId = record.UserId,
                Username = record.UserName,
                Timestamp = record.TimeStamp,
                Severity = record.Severity,
                ActionResult = record.ActionResult,
                SessionId = record.SessionId,
                RequestId = record.RequestId,
                Resource = record.Resource,
                ResourceId = record.ResourceId,
                CurrentValue = record.CurrentValue,
                PreviousValue = record.PreviousValue,
                Message = record.Message,
                IpAddress = record.IpAddress != null ? record.IpAddress.ToString() : null,
                WebClient = record.WebClient,
                AdditionalPayload = record.AdditionalPayload
            })
            .ToArrayAsync(cancellationToken);

        // The count uses query as it stood after search and filters, before sorting and pagination
        // were chained on. TotalCount is therefore every matching record, not the size of the
        // returned page.
        var totalCount = await query.CountAsync(cancellationToken);
        // Filter options come from the whole table, not the filtered query, so they do not shrink
        // as filters are applied.
        var filters = await GetFiltersData(cancellationToken);

        return new AuditSecurityRecordsResponse
        {
            Data = data,
            Pager = request.Pager,
            TotalCount = totalCount,
            SearchText = request.SearchText,
            SortColumn = request.SortColumn,
            SortDirection = request.SortDirection,
            Filters = new Dictionary<string, string[]>
            {
                [ActionField] = filters.Actions,
                [SeverityField] = filters.Severities,
                [UsernameField] = filters.UserNames,
                [ResourceField] = filters.Resources,
                [IpAddressField] = filters.IpAddresses,
                [WebClientField] = filters.WebClients,
                [SessionIdField] = filters.SessionIds,
                [RequestIdField] = filters.RequestIds,
                [ResourceIdField] = filters.ResourceIds,
                [ActionResultField] = filters.ActionResults
            }
        };
    }

    /// <summary>
    /// The three public methods differ only in the severity they pass, and they share one path
    /// through Log.
    /// </summary>
    public Task LogInfo<TAction>(SecurityLogArguments<TAction> arguments, CancellationToken cancellationToken = default)
        where TAction : struct, Enum
        => Log(ImportanceLevel.Info, arguments, cancellationToken);

    public Task LogWarning<TAction>(SecurityLogArguments<TAction> arguments, CancellationToken cancellationToken = default)
        where TAction : struct, Enum
        => Log(ImportanceLevel.Warn, arguments, cancellationToken);

    public Task LogError<TAction>(SecurityLogArguments<TAction> arguments, CancellationToken cancellationToken = default)
        where TAction : struct, Enum
        => Log(ImportanceLevel.Error, arguments, cancellationToken);

    private async Task Log<TAction>(
        ImportanceLevel severity,
        SecurityLogArguments<TAction> arguments,
        CancellationToken cancellationToken
    )
        where TAction : struct, Enum
    {
        // A fresh context per call keeps collected request and user data from leaking between log
        // entries in the same scope.
        var context = new SecurityLogContext<TAction>
        {
            Args = arguments,
            Severity = severity
        };

        // The two collectors set disjoint properties, so their order does not change the result.
        // Request data is read synchronously, and user data needs database lookups.
        CollectRequestContext(context);
        await CollectUserContext(context, cancellationToken);

        // GetFormattedAction runs while the record is built, so an unsupported action enum type
        // throws before anything is added or saved. The timestamp comes from the injected provider
        // in UTC.
        var record = new AuditSecurityRecord
        {
            Action = GetFormattedAction(arguments),
            Message = arguments.Message,
            Severity = context.Severity,
            TimeStamp = timeProvider.UtcNow,
            ActionResult = arguments.ActionResult,
            Resource = arguments.Resource,
            ResourceId = arguments.ResourceId,
            UserId = context.UserId,
            UserName = context.UserName,
            SessionId = context.SessionId,
            RequestId = context.RequestId,
            IpAddress = context.IpAddress,
            WebClient = context.WebClient,
            CurrentValue = Serialize(arguments.CurrentValue),
            PreviousValue = Serialize(arguments.PreviousValue),
            AdditionalPayload = Serialize(arguments.Payload)
        };

        // Each log call saves at once, and SaveChangesAsync also persists any other pending
        // changes tracked by the same audit context.
        await auditContext.AddAsync(record, cancellationToken);
        await auditContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// A null input yields null. A value that serializes to an array or a primitive makes AsObject
    /// throw, so only object-shaped values are accepted.
    /// </summary>
    private static JsonObject Serialize(object? obj)
        => JsonSerializer.SerializeToNode(obj, SerializerOptions)?.AsObject();

    /// <summary>
    /// The action is pattern-matched on its boxed enum type. A SecurityLoggableAction value is
    /// stored under its own name. A LoggableAction is prefixed with the resource, so a Resource of
    /// Orders with action value X is stored as Orders.X. Any other enum type throws
    /// NotSupportedException.
    /// </summary>
    private static string GetFormattedAction<TAction>(SecurityLogArguments<TAction> arguments)
        where TAction : struct, Enum
        => arguments.Action switch
        {
            SecurityLoggableAction _ => arguments.Action.ToString(),
            LoggableAction _ => $"{arguments.Resource}.{arguments.Action}",
            _ => throw new NotSupportedException(
                $"The '{typeof(TAction).Name}' action type of actions is not supported."
            )
        };

    /// <summary>
    /// Each filter entry narrows the query returned by the previous one, so all filters combine. An
    /// unknown key, including id, throws NotSupportedException. Session id, request id and IP
    /// address are compared as strings.
    /// </summary>
    private static IQueryable<AuditSecurityRecord> ApplyFilters(IQueryable<AuditSecurityRecord> query, AuditSecurityRecordsRequest request)
    {
        foreach (var filter in request.Filters)
        {
            query = filter.Key switch
            {
                ActionField => query.ApplyFilter(record => record.Action, filter),
                SeverityField => query.ApplyFilter(record => record.Severity, filter),
                UsernameField => query.ApplyFilter(record => record.UserName, filter),
                ResourceField => query.ApplyFilter(record => record.Resource, filter),
                TimestampField => query.ApplyFilter(record => record.TimeStamp, filter),
                WebClientField => query.ApplyFilter(record => record.WebClient, filter),
                ResourceIdField => query.ApplyFilter(record => record.ResourceId, filter),
                ActionResultField => query.ApplyFilter(record => record.ActionResult, filter),
                SessionIdField => query.ApplyFilter(record => record.SessionId.ToString(), filter),
                RequestIdField => query.ApplyFilter(record => record.RequestId.ToString(), filter),
                IpAddressField => query.ApplyFilter(record => record.IpAddress.ToString(), filter),
                _ => throw new NotSupportedException(),
            };
        }

        return query;
    }

    /// <summary>
    /// Holds the distinct values of each filterable column for the client to offer as choices.
    /// </summary>
    private sealed class FiltersData
    {
        public required string[] Actions { get; init; }
        public required string[] UserNames { get; init; }
        public required string[] Resources { get; init; }
        public required string[] WebClients { get; init; }
        public required string[] ResourceIds { get; init; }
        public required string[] Severities { get; init; }
        public required string[] SessionIds { get; init; }
        public required string[] RequestIds { get; init; }
        public required string[] IpAddresses { get; init; }
        public required string[] ActionResults { get; init; }
    }

    /// <summary>
    /// The ten queries are awaited one after another because a single DbContext does not allow
    /// concurrent operations. Action and user name skip both null and empty values, and the other
    /// text columns skip only null. Severity and action result are not filtered and are returned as
    /// enum names.
    /// </summary>
    private async Task<FiltersData> GetFiltersData(CancellationToken cancellationToken)
    {
        var filters = new FiltersData
        {
            Actions = await auditContext.SecurityRecords
                .Where(record => !string.IsNullOrEmpty(record.Action))
                .Select(record => record.Action)
                .Distinct()
                .ToArrayAsync(cancellationToken),

            UserNames = await auditContext.SecurityRecords
                .Where(record => !string.IsNullOrEmpty(record.UserName))
                .Select(record => record.UserName)
                .Distinct()
                .ToArrayAsync(cancellationToken),

            Resources = await auditContext.SecurityRecords
                .Where(record => record.Resource != null)
                .Select(record => record.Resource)
                .Distinct()
                .ToArrayAsync(cancellationToken),

            WebClients = await auditContext.SecurityRecords
                .Where(record => record.WebClient != null)
                .Select(record => record.WebClient)
                .Distinct()
                .ToArrayAsync(cancellationToken),

            ResourceIds = await auditContext.SecurityRecords
                .Where(record => record.ResourceId != null)
                .Select(record => record.ResourceId)
                .Distinct()
                .ToArrayAsync(cancellationToken),

            Severities = await auditContext.SecurityRecords
                .Select(record => record.Severity.ToString())
                .Distinct()
                .ToArrayAsync(cancellationToken),

            SessionIds = await auditContext.SecurityRecords
                .Where(record => record.SessionId != null)
                .Select(record => record.SessionId.ToString())
                .Distinct()
                .ToArrayAsync(cancellationToken),

            RequestIds = await auditContext.SecurityRecords
                .Where(record => record.RequestId != null)
                .Select(record => record.RequestId.ToString())
                .Distinct()
                .ToArrayAsync(cancellationToken),

            IpAddresses = await auditContext.SecurityRecords
                .Where(record => record.IpAddress != null)
                .Select(record => record.IpAddress.ToString())
                .Distinct()
                .ToArrayAsync(cancellationToken),

            ActionResults = await auditContext.SecurityRecords
                .Select(record => record.ActionResult.ToString())
                .Distinct()
                .ToArrayAsync(cancellationToken)
        };

        return filters;
    }

    /// <summary>
    /// A single parser instance is created once and shared by all service instances.
    /// </summary>
    private static readonly Parser Parser
        = Parser.GetDefault();
    /// <summary>
    /// Property names and enum values are written in camelCase, and null properties are kept rather
    /// than omitted.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions
        = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)
            }
        };

    /// <summary>
    /// The actor is chosen by precedence: the system subject first, then an explicit actor id, then
    /// the authenticated HTTP user. If none applies, the user properties stay null.
    /// </summary>
    private async Task CollectUserContext<TAction>(
        SecurityLogContext<TAction> context,
        CancellationToken cancellationToken
    )
        where TAction : struct, Enum
    {
        // System user case
        if (context.Args.Subject == Models.Enums.AuditSubject.System)
        {
            context.UserId = "System";
            context.UserName = "System";
            return;
        }

        // Provided user ID case
        if (!string.IsNullOrEmpty(context.Args.ActorUserId))
        {
            // When no user matches the given id, the id itself is stored as the user name. No
            // session is looked up in this branch.
            var actor = await userManager.FindByIdAsync(context.Args.ActorUserId);
            context.UserId = context.Args.ActorUserId;
            context.UserName = actor?.UserName ?? context.Args.ActorUserId;
            return;
        }

        // Logged user case

        if (httpContextAccessor.HttpContext is not { User: { } httpUser })
        {
            // With no HTTP context or principal, as in background work, the record is saved
            // without a user.
            return;
        }
        if (httpUser.Identity is not { IsAuthenticated: true })
        {
            // An anonymous principal is treated the same as no user.
            return;
        }

        var user = await userManager.GetUserAsync(httpUser);
        if (user is null)
        {
            // An authenticated principal whose user no longer exists leaves the user properties
            // unset rather than failing the log call.
            return;
        }
        // A user without an active session is still recorded, with a null session id.
        var userSession = await userSessionsService.GetUserActiveSession(user.Id, cancellationToken);

        context.UserId = user.Id;
        context.UserName = user.UserName;
        context.SessionId = userSession?.SessionId;
    }

    private void CollectRequestContext<TAction>(
        SecurityLogContext<TAction> context
    )
        where TAction : struct, Enum
    {
        // Outside a request, WebClient, RequestId and IpAddress all stay null.
        if (httpContextAccessor.HttpContext is not { } httpContext)
        {
            return;
        }

        var request = httpContext.Request;
        var userAgent = request.Headers.UserAgent;
        var requestId = request.Headers["X-Request-Id"];

        if (!StringValues.IsNullOrEmpty(userAgent))
        {
            // Only the user-agent family and version from the parsed result are kept. OS and
            // device details are discarded.
            var clientInfo = Parser.Parse(userAgent);
            context.WebClient = clientInfo.UA.ToString();
        }

        // The request id is kept only if the header parses as a Guid. Several header values are
        // joined with commas by ToString, so they fail to parse and are ignored.
        if (!StringValues.IsNullOrEmpty(requestId) && Guid.TryParse(requestId.ToString(), out var parsedRequestId))
        {
            context.RequestId = parsedRequestId;
        }

        // The address comes from the connection itself, not from forwarding headers, and it may be
        // null.
        context.IpAddress = httpContext.Connection.RemoteIpAddress;
    }
}
