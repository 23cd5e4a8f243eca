/*
 * Maps EvvivioUserEmployeeLink to its table with length limits on its strings, Status stored as an
 * int and Method as a string. Two filtered unique indexes allow at most one user per employee row
 * and one employee row per user among links whose Status is 1, 2 or 4; rows in other statuses may
 * repeat.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Domain.Identity.Enums;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// EF Core configuration for <see cref="EvvivioUserEmployeeLink"/>.
/// Two partial unique indexes enforce the 1:1 invariant
/// atomically at the DB.
/// </summary>
public sealed class EvvivioUserEmployeeLinkConfiguration : IEntityTypeConfiguration<EvvivioUserEmployeeLink>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<EvvivioUserEmployeeLink> builder)
    {
        builder.ToTable("EvvivioUserEmployeeLinks");

        builder.HasKey(link => link.Id);

        builder.Property(link => link.UserId)
            .IsRequired();

        builder.Property(link => link.EmployeeRowId)
            .IsRequired()
            .HasMaxLength(64);

        // The index filters compare Status with integer literals, so they rely on this int
        // conversion.
        builder.Property(link => link.Status)
            .HasConversion<int>();

        builder.Property(link => link.Method)
            .HasConversion<string>()
            .HasMaxLength(32);

        builder.Property(link => link.RejectReason)
            .HasMaxLength(1000);

        builder.Property(link => link.EvidenceHash)
            .HasMaxLength(64);

        builder.Property(link => link.AssignReason)
            .HasMaxLength(500)
            .IsRequired(false);

        // EF Core adds this column's loaded value to UPDATE and DELETE conditions and throws when
        // no row is affected.
        builder.Property(link => link.ConcurrencyVersion)
            .HasColumnName("ConcurrencyVersion")
            .HasColumnType("bigint")
            .IsConcurrencyToken();

        // Partial unique indexes — the headline 1:1 invariant.
        builder.HasIndex(link => link.UserId)
            .IsUnique()
            .HasFilter("\"Status\" IN (1, 2, 4)");
        builder.HasIndex(link => link.EmployeeRowId)
            .IsUnique()
            .HasFilter("\"Status\" IN (1, 2, 4)");

        builder.HasIndex(link => link.Status);
    }
}
