/*
 * Links each MetadataDimensional to one TaskRecorder through RecorderId, with no collection on the
 * recorder side, and lets the NetworkIps column hold null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class MetadataDimensionalConfiguration : IEntityTypeConfiguration<MetadataDimensional>
{
    public void Configure(EntityTypeBuilder<MetadataDimensional> entity)
    {
        entity.HasOne<TaskRecorder>(x => x.Recorder)
            .WithMany()
            .HasForeignKey(x => x.RecorderId);

        entity.Property(x => x.NetworkIps)
            .IsRequired(false);
    }
}
