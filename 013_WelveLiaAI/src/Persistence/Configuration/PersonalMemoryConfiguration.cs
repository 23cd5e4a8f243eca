/*
 * Configures two per-user tables. PersonalMemory holds many entries per user, while ClientContext
 * holds at most one row per user. Both store their structured fields as jsonb.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.Memory;

namespace WelveLia.AI.Persistence.Configuration;

public class PersonalMemoryConfiguration : IEntityTypeConfiguration<PersonalMemoryEntry>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PersonalMemoryEntry> builder)
    {
        builder.ToTable("PersonalMemory");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.UserId)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(e => e.Content)
            .IsRequired();

        // Content and EncryptedContent are both required, so an entry cannot be saved unless both
        // are set.
        builder.Property(e => e.EncryptedContent)
            .IsRequired();

        // Category is stored as the enum member name. Renaming a member makes existing rows
        // unreadable, but reordering members does not.
        builder.Property(e => e.Category)
            .HasConversion<string>();

        builder.Property(e => e.Metadata)
            .HasColumnType("jsonb");

        // This index is not unique, because a user can have many memory entries.
        builder.HasIndex(e => e.UserId);
    }
}

/// <summary>
/// Maps the per-user client context, whose module and data lists are stored as jsonb.
/// </summary>
public class ClientContextConfiguration : IEntityTypeConfiguration<ClientContext>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<ClientContext> builder)
    {
        builder.ToTable("ClientContext");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.UserId)
            .IsRequired()
            .HasMaxLength(256);

        builder.Property(e => e.LicensedModules)
            .HasColumnType("jsonb");

        builder.Property(e => e.DataAvailable)
            .HasColumnType("jsonb");

        builder.Property(e => e.DataMissing)
            .HasColumnType("jsonb");

        // The unique index means adding a second context for the same user fails when saving.
        builder.HasIndex(e => e.UserId).IsUnique();
    }
}
