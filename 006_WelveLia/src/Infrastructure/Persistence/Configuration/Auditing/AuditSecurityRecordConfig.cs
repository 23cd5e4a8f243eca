/*
 * Entity Framework mapping for security audit records. Ids come from the sequential GUID generator
 * when a record is added. Severity and ActionResult are stored as enum name text and read back
 * through ParseOrDefault. The three value and payload properties are PostgreSQL jsonb columns.
 */
namespace WelveLia.Infrastructure.Persistence.Configuration.Auditing;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using WelveLia.Common.Extensions;
using WelveLia.Domain.Common.ValueGenerators;
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Domain.Core.Audit.Enums;
using System.Text.Json.Nodes;

internal sealed class AuditSecurityRecordConfig : IEntityTypeConfiguration<AuditSecurityRecord>, IAuditEntityConfiguration
{
    public void Configure(EntityTypeBuilder<AuditSecurityRecord> builder)
    {
        builder.Property(p => p.Id).HasValueGenerator<SequentialGuidGenerator>();

        // Because the enum name is stored, renaming a member changes what new rows contain and how
        // existing rows are parsed.
        builder.Property(record => record.Severity)
            .HasConversion(level => level.ToString(), level => level.ParseOrDefault<ImportanceLevel>());

        builder.Property(record => record.ActionResult)
            .HasConversion(result => result.ToString(), result => result.ParseOrDefault<AuditOperationResult>());

        builder.Property(record => record.CurrentValue)
            .HasColumnType("jsonb");

        builder.Property(record => record.PreviousValue)
            .HasColumnType("jsonb");

        builder.Property(record => record.AdditionalPayload)
            .HasColumnType("jsonb");

        builder.HasIndex(record => record.Action);
        builder.HasIndex(record => record.UserName);
        builder.HasIndex(record => record.TimeStamp);
        // A composite index whose leading column is RequestId.
        builder.HasIndex(record => new { record.RequestId, record.SessionId });
        builder.HasIndex(record => record.Resource);
    }
}
