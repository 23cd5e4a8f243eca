/*
 * Maps comparison contexts to their table, with a key, a non-unique index on the business process
 * and a 256-character title cap.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public class ComparisonContextConfiguration : IEntityTypeConfiguration<ComparisonContext>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<ComparisonContext> builder)
    {
        builder.ToTable("ComparisonContexts");

        builder.HasKey(comparison => comparison.Id);
        builder.HasIndex(comparison => comparison.BusinessProcessId);
        builder.Property(comparison => comparison.Title).HasMaxLength(256);
    }
}
