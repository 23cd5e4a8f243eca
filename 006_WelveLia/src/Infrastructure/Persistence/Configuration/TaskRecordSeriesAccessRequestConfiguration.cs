/*
 * Ties each access request to its task record series and lets only one request exist per series,
 * role and requester.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.Share;

namespace WelveLia.Infrastructure.Persistence.Configuration
{
    public class TaskRecordSeriesAccessRequestConfiguration : IEntityTypeConfiguration<TaskRecordSeriesAccessRequest>
    {
        public void Configure(EntityTypeBuilder<TaskRecordSeriesAccessRequest> builder)
        {
            // Deleting a series also deletes all its access requests.
            builder
                .HasOne(p => p.TaskRecordSeries)
                .WithMany(p => p.AccessRequests)
                .HasForeignKey(p => p.TaskRecordSeriesId)
                .OnDelete(DeleteBehavior.Cascade);

            // A repeat request by the same requester for the same role on the same series fails at
            // the database.
            builder.HasIndex(p => new { p.TaskRecordSeriesId, p.Role, p.RequestedBy })
                .IsUnique();
        }
    }
}
