/*
 * Links each UserEvent to a MetadataDimensional through MetadataId, with no back collection; with
 * MetadataDimensionalConfiguration an event reaches its TaskRecorder in two hops.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class UserEventsConfiguration : IEntityTypeConfiguration<UserEvent>
{
    public void Configure(EntityTypeBuilder<UserEvent> entityTypeBuilder)
    {
        entityTypeBuilder.HasOne<MetadataDimensional>(x => x.MetadataDimensional)
            .WithMany()
            .HasForeignKey(x => x.MetadataId);
    }
}
