/*
 * Maps each SecurityAuditRecord, in ActionTime order, to an AuditSecurityRecord for the shared
 * batched migration. GetChanges turns the JSON list of changed parameters into three objects keyed
 * by parameter name: old values, new values and plain values. The host address text becomes an
 * IPAddress.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WelveLia.SerializationTypes;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using System.Linq.Expressions;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using WelveLia.Common.Extensions;

namespace WelveLia.Services.Audit.Migrations;

/// <summary>
/// Represents a background audit security records migration process with bulk insert strategy.
/// </summary>
public sealed class SecurityRecordsMigration(IDateTimeProvider timeProvider, IDbContextFactory<AuditDbContext> factory,
    ILogger<SecurityRecordsMigration> logger)
        : AuditMigration<SecurityAuditRecord, AuditSecurityRecord>(timeProvider, factory, logger)
{
    /// <summary>
    /// Batches are paged in ActionTime order.
    /// </summary>
    protected override Expression<Func<SecurityAuditRecord, object>> SortSelector => record => record.ActionTime;

    protected override AuditSecurityRecord Migrate(SecurityAuditRecord source)
    {
        // If parsing the host address or the changed-parameter JSON throws, the exception surfaces
        // while the base class is bulk inserting, and the base class then marks the whole
        // migration Failed.
        var (prev, curr, payload) = GetChanges(source);

        return new()
        {
            Action = source.Action.ToString(),
            ActionResult = source.OperationResult.ParseOrDefault<AuditOperationResult>(),
            Resource = source.OperationObject,
            ResourceId = source.OperationObjectAddress,
            Severity = source.ImportanceLevel,
            TimeStamp = source.ActionTime,
            UserName = source.OperationSubject,
            UserId = source.OperationSubjectAddress,
            Message = source.Message,
            CurrentValue = curr,
            PreviousValue = prev,
            AdditionalPayload = payload,
            IpAddress = !string.IsNullOrEmpty(source.HostAddress) ? IPAddress.Parse(source.HostAddress) : null
        };
    }

    /// <summary>
    /// Splits each changed-parameter entry by name into previous, current and extra-payload
    /// objects.
    /// </summary>
    private static Changes GetChanges(SecurityAuditRecord source)
    {
        // With no recorded changes all three values are null rather than empty objects.
        if ( string.IsNullOrEmpty(source.ChangedParameters) ) return new Changes(null, null, null);

        var prev = new JsonObject();
        var curr = new JsonObject();
        var payload = new JsonObject();

        var parameters = JsonSerializer.Deserialize<ChangedParameterRecord[]>(source.ChangedParameters);

        // A JSON null deserializes to null and yields three empty objects.
        foreach ( var parameter in parameters ?? [] )
        {
            // If a parameter name repeats, the later entry overwrites the earlier one in each
            // object.
            prev[parameter.ParameterName] = parameter.OldValue;
            curr[parameter.ParameterName] = parameter.NewValue;
            payload[parameter.ParameterName] = parameter.Value;
        }

        return new Changes(prev, curr, payload);
    }

    private record struct Changes(JsonObject? Prev, JsonObject? Curr, JsonObject? Payload);
}
