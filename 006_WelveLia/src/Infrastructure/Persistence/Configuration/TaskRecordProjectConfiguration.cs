/*
 * Sets up TaskRecorderProject relationships: many-to-many links to TaskRecordSeries and to
 * universal recorders, each navigable from both sides, an optional action catalog DataSet and a
 * one-to-one search settings row.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class TaskRecordProjectConfiguration : IEntityTypeConfiguration<TaskRecorderProject>
{
    public void Configure(EntityTypeBuilder<TaskRecorderProject> entity)
    {
        entity.HasMany<TaskRecordSeries>(x => x.TaskRecordSeriesList)
            .WithMany(x => x.TaskRecorderProjects);

        entity.HasMany(x => x.UniversalRecorders)
            .WithMany(x => x.TaskRecorderProjects);
        
        // Deleting the DataSet clears ActionCatalogId on its projects instead of removing them.
        entity.HasOne<DataSet>(x => x.ActionCatalog)
            .WithMany()
            .HasForeignKey(x => x.ActionCatalogId)
            .OnDelete(DeleteBehavior.SetNull);

        // The project holds the foreign key, so it is the dependent: deleting a search settings
        // row deletes the project that points at it, not the other way round.
        entity.HasOne(x => x.SearchSettings)
            .WithOne()
            .HasForeignKey<TaskRecorderProject>(x => x.SearchSettingsId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
