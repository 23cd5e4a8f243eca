using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskMining.Entities;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class RecordingRuleConfiguration : IEntityTypeConfiguration<RecordingRule>
{
    public void Configure(EntityTypeBuilder<RecordingRule> builder)
    {
        builder.Property(x => x.RecordersFilters).HasColumnType("jsonb");
    }
}
