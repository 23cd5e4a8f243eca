/*
 * Sets up the shared base of access requests with an application-assigned Id, a required requester
 * and role, an optional comment of up to 250 characters, and a string discriminator that maps the
 * five request subtypes into one table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.BusinessProcesses.Entities.Share;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.TaskRecorder.Entities.Share;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Конфигурация заявки на получения доступа к сущности
/// </summary>
public class EntityAccessRequestConfiguration : IEntityTypeConfiguration<EntityAccessRequest>
{
    /// <summary>
    /// Настроить
    /// </summary>
    /// <param name="builder">Строитель сущности.</param>
    public void Configure(EntityTypeBuilder<EntityAccessRequest> builder)
    {
        builder.HasKey(p => p.Id);
        // HasColumnOrder places Id and RequestedAt first when migrations create the table; it does
        // not reorder an existing table.
        builder.Property(p => p.Id).ValueGeneratedNever()
            .HasColumnOrder(0);
        builder.Property(p => p.RequestedAt)
            .HasColumnOrder(1);
        builder.Property(p => p.RequestedBy)
            .IsRequired();
        builder.Property(p => p.Role)
            .IsRequired();
        builder.Property(p => p.Comment)
            .HasDefaultValue(null)
            .HasMaxLength(250);

        // Each row stores its subtype's string here, so a DataSetAccessRequest is saved with
        // dataset. Rows already saved keep their string, so renaming a value also needs the stored
        // data updated.
        builder.HasDiscriminator<string>("discriminator")
            .HasValue<MapAccessRequest>("map")
            .HasValue<PropertyTemplateAccessRequest>("property_template")
            .HasValue<DataSetAccessRequest>("dataset")
            .HasValue<TaskRecorderProjectAccessRequest>("task_recorder_project")
            .HasValue<TaskRecordSeriesAccessRequest>("task_record_series");
    }
}
