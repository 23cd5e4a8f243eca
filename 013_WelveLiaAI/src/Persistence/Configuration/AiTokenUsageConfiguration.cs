/*
 * Maps AiTokenUsage to its table with a database-generated Guid key and length limits on its
 * string columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.TokenTracking;
using WelveLia.AI.Persistence.Configuration;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// EF Core configuration for AiTokenUsage entity.
/// </summary>
public class AiTokenUsageConfiguration : IEntityTypeConfiguration<AiTokenUsage>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<AiTokenUsage> builder)
    {
        builder.ToTable("AiTokenUsage");

        builder.HasKey(u => u.Id);
        builder.Property(u => u.Id).HasDefaultValueSql("gen_random_uuid()");

        builder.Property(u => u.OperationType).IsRequired().HasMaxLength(50);
        builder.Property(u => u.UserId).HasMaxLength(100);
        builder.Property(u => u.SessionId).HasMaxLength(100);
        builder.Property(u => u.Provider).IsRequired().HasMaxLength(50);
        builder.Property(u => u.ModelId).HasMaxLength(100);

        // Both composite indexes sort CreatedAt descending, so queries that filter by operation
        // type or by user and read the newest rows first can scan the index in order; the leading
        // column stays ascending.
        builder.HasIndex(u => new { u.OperationType, u.CreatedAt }).IsDescending(false, true);
        builder.HasIndex(u => new { u.UserId, u.CreatedAt }).IsDescending(false, true);
    }
}
