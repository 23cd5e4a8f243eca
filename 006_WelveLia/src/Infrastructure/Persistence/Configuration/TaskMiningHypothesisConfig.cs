/*
 * Ties each hypothesis to a task recorder project by TaskRecorderProjectId and deletes the
 * hypothesis when the project is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskMining.Entities;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class TaskMiningHypothesisConfig : IEntityTypeConfiguration<TaskMiningHypothesis>
{
    public void Configure(EntityTypeBuilder<TaskMiningHypothesis> builder)
    {
        // WithMany has no navigation, so the project does not list its hypotheses.
        builder.HasOne(h => h.TaskRecorderProject)
            .WithMany()
            .HasForeignKey(h => h.TaskRecorderProjectId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
