/*
 * Maps AiTokenBudget to the AiTokenBudget table with a Guid key that Postgres fills through
 * gen_random_uuid() when an insert omits it, a required Scope of up to 20 characters and a ScopeId
 * of up to 100.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.TokenTracking;
using WelveLia.AI.Persistence.Configuration;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// EF Core configuration for AiTokenBudget entity.
/// </summary>
public class AiTokenBudgetConfiguration : IEntityTypeConfiguration<AiTokenBudget>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<AiTokenBudget> builder)
    {
        builder.ToTable("AiTokenBudget");

        builder.HasKey(b => b.Id);
        builder.Property(b => b.Id).HasDefaultValueSql("gen_random_uuid()");

        builder.Property(b => b.Scope).IsRequired().HasMaxLength(20);
        builder.Property(b => b.ScopeId).HasMaxLength(100);
    }
}
