/*
 * Maps storage folders as a tree through a self-referencing parent link, with an
 * application-assigned Id, a required name and creator, an index on SystemKey and a soft-delete
 * filter. Restrict on the parent link keeps a folder row from being physically deleted while child
 * folders still reference it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Конфигурация папки
/// </summary>
public class StorageFolderConfiguration : IEntityTypeConfiguration<StorageFolder>
{
    /// <summary>
    /// Конфигурация папки
    /// </summary>
    /// <param name="builder">Строитель сущности.</param>
    public void Configure(EntityTypeBuilder<StorageFolder> builder)
    {
        builder.HasKey(storageFolder => storageFolder.Id);
        builder.Property(storageFolder => storageFolder.Id).ValueGeneratedNever();

        builder.Property(storageFolder => storageFolder.Name)
            .IsRequired();

        builder.Property(storageFolder => storageFolder.CreateUserId)
            .IsRequired();

        builder.HasOne(storageFolder => storageFolder.ParentFolder)
            .WithMany()
            .HasForeignKey(storageFolder => storageFolder.ParentFolderId)
            .OnDelete(DeleteBehavior.Restrict);

        // The index is not unique and only speeds lookups by SystemKey, so several folders may
        // share one value.
        builder.HasIndex(storageFolder => storageFolder.SystemKey);

        // Folders with DeleteDate or DeleteUserId set drop out of queries. Child folders are
        // filtered only by their own columns, not by their parent's state.
        builder.HasQueryFilter(storageFolder => storageFolder.DeleteDate == null && storageFolder.DeleteUserId ==null);
        
    }
}
