/*
 * Ties dataset access requests to their dataset with cascading delete and lets each requester hold
 * at most one request per role per dataset.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Конфигурация разреешения доступа к набору данных
/// </summary>
public class DataSetAccessRequestConfiguration : IEntityTypeConfiguration<DataSetAccessRequest>
{
    /// <summary>
    /// Настроить
    /// </summary>
    /// <param name="builder">Строитель сущности.</param>
    public void Configure(EntityTypeBuilder<DataSetAccessRequest> builder)
    {
        builder.HasOne(p => p.DataSet)
            .WithMany(p => p.AccessRequests)
            .HasForeignKey(p => p.DataSetId)
            .OnDelete(DeleteBehavior.Cascade);

        // A second request with the same DataSetId, Role and RequestedBy makes SaveChanges throw
        // from the unique constraint.
        builder.HasIndex(p => new { p.DataSetId, p.Role, p.RequestedBy })
            .IsUnique();
    }
}
