/*
 * Maps PigDirectiveExecution to the PigDirectiveExecutions table. Each execution is tied to one
 * directive, and deleting that directive also deletes its executions. Separate indexes on
 * DirectiveId and EvaluatedAt support reads by directive or by evaluation time.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Persistence.Configuration;

public class PigDirectiveExecutionConfiguration : IEntityTypeConfiguration<PigDirectiveExecution>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigDirectiveExecution> builder)
    {
        builder.ToTable("PigDirectiveExecutions");

        builder.HasKey(execution => execution.Id);

        builder.HasOne(execution => execution.Directive)
            .WithMany()
            .HasForeignKey(execution => execution.DirectiveId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(execution => execution.DirectiveId);
        builder.HasIndex(execution => execution.EvaluatedAt);
    }
}
