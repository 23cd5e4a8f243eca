/*
 * Runs the shared BaseHierarchyConfig setup first and then ties each AnalyticHierarchy one-to-one
 * to its Map, with AnalyticHierarchy holding the MapId foreign key and Map exposing it as
 * AnalyticHierarchy.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;

namespace WelveLia.Infrastructure.Persistence.Configuration;

class AnalyticHierarchyConfig : BaseHierarchyConfig<AnalyticHierarchy>
{
    public override void Configure(EntityTypeBuilder<AnalyticHierarchy> builder)
    {
        base.Configure(builder);

        builder.HasOne(p => p.Map)
            .WithOne(p => p.AnalyticHierarchy)
            .HasForeignKey<AnalyticHierarchy>(p => p.MapId);
    }
}
