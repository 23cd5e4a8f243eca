/*
 * Maps AnalyticEffectivePropertyValue by Id and keeps one row per element within a map and branch
 * through a unique composite index.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Projections.Models.Properties;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class AnalyticEffectivePropertyValueConfig : IEntityTypeConfiguration<AnalyticEffectivePropertyValue>
{
    public void Configure(EntityTypeBuilder<AnalyticEffectivePropertyValue> builder)
    {
        builder.HasKey(x => x.Id);
        // A second insert for the same map, branch and element fails here, so a repeated element
        // needs an update rather than a new row.
        builder.HasIndex(x => new { x.MapId, x.BranchId, x.ElementId }).IsUnique();

        // Дополнительный индекс для удалений по ElementId
        builder.HasIndex(x => new { x.ElementId });
    }
}
