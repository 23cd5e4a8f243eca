/*
 * Maps stored files with an application-assigned Id, a required title, extension and creator, a
 * folder link that blocks folder deletion while files point to it, and a soft-delete filter.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Конфигурация файла
/// </summary>
public class StorageConfiguration : IEntityTypeConfiguration<StorageFile>
{
    /// <summary>
    /// Настроить
    /// </summary>
    /// <param name="builder">Строитель сущности.</param>
    public void Configure(EntityTypeBuilder<StorageFile> builder)
    {
        builder.HasKey(p => p.Id);
        builder.Property(p => p.Id).ValueGeneratedNever()
            .HasColumnOrder(0);

        builder.Property(p => p.DateCreated)
            .HasColumnOrder(1);
        // WithMany() leaves the folder without a files collection, and Restrict means deleting a
        // referenced folder row fails instead of removing its files.
        builder.HasOne(p => p.Folder)
            .WithMany()
            .HasForeignKey(p => p.FolderId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.Property(p => p.Title).IsRequired();
        builder.Property(p => p.Extension).IsRequired();
        builder.Property(p => p.CreateUserId)
            .IsRequired();

        // A file is hidden from queries once either DeleteDate or DeleteUserId is set;
        // IgnoreQueryFilters is needed to see it again.
        builder.HasQueryFilter(p => p.DeleteDate == null && p.DeleteUserId == null);
    }
}
