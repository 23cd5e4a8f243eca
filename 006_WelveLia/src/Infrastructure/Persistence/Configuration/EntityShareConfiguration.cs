/*
 * Sets up the shared base of entity shares with an application-assigned Id, a required sharer,
 * recipient and role, and a string discriminator that puts the six share subtypes, from maps to
 * business processes, into one table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.BusinessProcesses.Entities.Share;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.TaskRecorder.Entities.Share;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Конфигурация разграничения прав доступа для сущностей
/// </summary>
public class EntityShareConfiguration : IEntityTypeConfiguration<EntityShare>
{
    /// <summary>
    /// Настроить
    /// </summary>
    /// <param name="builder">Строитель сущности.</param>
    public void Configure(EntityTypeBuilder<EntityShare> builder)
    {
        builder.HasKey(p => p.Id);
        // Ids are never generated, so callers assign them; HasColumnOrder only orders columns when
        // migrations create the table.
        builder.Property(p => p.Id).ValueGeneratedNever()
            .HasColumnOrder(0);
        builder.Property(p => p.SharedAt)
            .HasColumnOrder(1);
        builder.Property(p => p.SharedBy)
            .IsRequired();

        builder.Property(p => p.SharedTo)
            .IsRequired();

        builder.Property(p => p.Role)
            .IsRequired();

        // When a row is loaded, EF picks its CLR type by this string, so business_process yields a
        // BusinessProcessShare. Stored rows keep their string, so renaming a value also needs the
        // data updated.
        builder.HasDiscriminator<string>("discriminator")
            .HasValue<MapShare>("map")
            .HasValue<PropertyTemplateShare>("property_template")
            .HasValue<DataSetShare>("dataset")
            .HasValue<TaskRecorderProjectShare>("task_recorder_project")
            .HasValue<TaskRecordSeriesShare>("task_record_series")
            .HasValue<BusinessProcessShare>("business_process");
    }
}
