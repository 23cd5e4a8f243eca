/*
 * Maps run stages to their table, indexed by RunId and bound to their run by a foreign key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class TaskMiningRunStageConfiguration : IEntityTypeConfiguration<TaskMiningRunStage>
{
    public void Configure(EntityTypeBuilder<TaskMiningRunStage> builder)
    {
        builder.ToTable("RunStages");
        builder.HasKey(stage => stage.Id);
        builder.HasIndex(stage => stage.RunId);
        // The relationship has no navigation properties, and deleting a run also deletes its
        // stages.
        builder.HasOne<TaskMiningRun>()
            .WithMany()
            .HasForeignKey(stage => stage.RunId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
