/*
 * Makes tag names unique and links tags to dynamic tables many-to-many through an explicit join
 * table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class DynamicTableTagConfig : IEntityTypeConfiguration<DynamicTableTag>
{
    public void Configure(EntityTypeBuilder<DynamicTableTag> builder)
    {
        builder.HasIndex(e => e.Name).IsUnique();
        // The join entity is a property bag named DynamicTableTagRelationships. It has
        // DynamicTableId and DynamicTableTagId columns and holds one row per tag-table pair.
        builder.HasMany(tg => tg.Tables)
            .WithMany(dt => dt.Tags)
            .UsingEntity<Dictionary<string, object>>(
                "DynamicTableTagRelationships",
                j => j.HasOne<DynamicTable>("DynamicTable").WithMany().HasForeignKey("DynamicTableId"),
                j => j.HasOne<DynamicTableTag>().WithMany().HasForeignKey("DynamicTableTagId"));
    }
}
