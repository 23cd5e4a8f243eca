/*
 * Makes each TaskRecorderProjectActionTemplate a child of a TaskRecorderProjectAction through
 * ActionId, listed in the action's Templates; deleting an action also deletes its templates, and
 * templates carry no navigation back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class TaskRecordProjectActionTemplateConfiguration : IEntityTypeConfiguration<TaskRecorderProjectActionTemplate>
{
    public void Configure(EntityTypeBuilder<TaskRecorderProjectActionTemplate> builder)
    {
        builder.HasOne<TaskRecorderProjectAction>()
            .WithMany(x => x.Templates)
            .HasForeignKey(x => x.ActionId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
