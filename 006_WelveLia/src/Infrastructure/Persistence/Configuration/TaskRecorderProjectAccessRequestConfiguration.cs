/*
 * Links task recorder project access requests to their project with cascading delete and allows
 * one request per requester, role and project.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.Share;

namespace WelveLia.Infrastructure.Persistence.Configuration;


/// <summary>
/// Конфигурация разешения доступа к проекту
/// </summary>
public class TaskRecorderProjectAccessRequestConfiguration : IEntityTypeConfiguration<TaskRecorderProjectAccessRequest>
{
    /// <summary>
    /// Настроить
    /// </summary>
    /// <param name="builder">Строитель сущности.</param>
    public void Configure(EntityTypeBuilder<TaskRecorderProjectAccessRequest> builder)
    {
        builder.HasOne(p => p.TaskRecorderProject)
            .WithMany(p => p.AccessRequests)
            .HasForeignKey(p => p.TaskRecorderProjectId)
            .OnDelete(DeleteBehavior.Cascade);

        // Repeating the same TaskRecorderProjectId, Role and RequestedBy makes the insert fail on
        // this unique index.
        builder.HasIndex(p => new { p.TaskRecorderProjectId, p.Role, p.RequestedBy })
            .IsUnique();
    }
}
