/*
 * Maps links between an employee row and an identity in an external source system. Each link has a
 * match method, an optional reject reason, profile fields and a bigint optimistic-concurrency
 * version. Status is stored as its integer value, which the unique filter relies on. The method is
 * stored by name, capped at 32 characters. Separate indexes serve lookups by employee and by
 * status.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Infrastructure.Constants;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// EF Core configuration for <see cref="EmployeeExternalIdentity"/>. The (SourceSystem, ExternalId)
/// unique index is partial, filtered by Status; EmployeeRowId has no foreign key to Employee.
/// </summary>
public sealed class EmployeeExternalIdentityConfiguration : IEntityTypeConfiguration<EmployeeExternalIdentity>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<EmployeeExternalIdentity> builder)
    {
        builder.ToTable("EmployeeExternalIdentities");
        builder.HasKey(identity => identity.Id);
        // EmployeeRowId is a plain string capped at 64 characters, not a navigation, so the link
        // is held only by this value.
        builder.Property(identity => identity.EmployeeRowId).IsRequired().HasMaxLength(64);
        builder.Property(identity => identity.SourceSystem).IsRequired().HasMaxLength(AiDatabaseConstants.SourceSystemMaxLength);
        builder.Property(identity => identity.ExternalId).IsRequired().HasMaxLength(256);
        builder.Property(identity => identity.DisplayName).HasMaxLength(200);
        builder.Property(identity => identity.Email).HasMaxLength(256);
        builder.Property(identity => identity.AvatarUrl).HasMaxLength(500);
        // Status must stay an integer conversion. The unique-index filter compares the raw column
        // against numeric literals, so storing names instead would stop that filter from matching.
        builder.Property(identity => identity.Status).HasConversion<int>();
        builder.Property(identity => identity.Method).HasConversion<string>().HasMaxLength(32);
        builder.Property(identity => identity.RejectReason).HasMaxLength(1000);
        // Optimistic-concurrency token stored as bigint.
        builder.Property(identity => identity.ConcurrencyVersion)
            .HasColumnName("ConcurrencyVersion")
            .HasColumnType("bigint")
            .IsConcurrencyToken();

        // (SourceSystem, ExternalId) uniqueness, limited to the listed Status values.
        builder.HasIndex(identity => new { identity.SourceSystem, identity.ExternalId })
            .IsUnique()
            .HasFilter("\"Status\" IN (1, 2, 4)");
        // Non-unique, so one employee can hold several external identities across source systems.
        builder.HasIndex(identity => identity.EmployeeRowId);
        builder.HasIndex(identity => identity.Status);
    }
}
