/*
 * Ties dataset shares to their dataset, removing them when it is deleted, and keeps each role
 * grant to one SharedTo value unique per dataset.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Конфигурация разреешения доступа к набору данных
/// </summary>
public class DataSetShareConfiguration : IEntityTypeConfiguration<DataSetShare>
{
    /// <summary>
    /// Настроить
    /// </summary>
    /// <param name="builder">Строитель сущности.</param>
    public void Configure(EntityTypeBuilder<DataSetShare> builder)
    {
        builder.HasOne(p => p.DataSet)
            .WithMany(p => p.Shares)
            .HasForeignKey(p => p.DataSetId)
            .OnDelete(DeleteBehavior.Cascade);

        // Granting a role that is already held raises a unique constraint error on save instead of
        // adding a row.
        builder.HasIndex(p => new { p.DataSetId, p.Role, p.SharedTo })
            .IsUnique();
    }
}
