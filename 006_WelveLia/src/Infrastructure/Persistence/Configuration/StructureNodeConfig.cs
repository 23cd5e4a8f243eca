/*
 * Maps structure nodes as a tree under a dynamic cell: deleting the cell deletes its nodes, and
 * deleting a parent leaves its children with no parent.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class StructureNodeConfig : IEntityTypeConfiguration<StructureNode>
{
    public void Configure(EntityTypeBuilder<StructureNode> builder)
    {
        builder
           .HasOne(t => t.DynamicCell)
           .WithMany(g => g.StructureNodes)
           .OnDelete(DeleteBehavior.Cascade);
        
        // With SetNull, children become top-level nodes instead of being removed.
        builder.
            HasMany(t => t.Children).
            WithOne(g => g.Parent).
            OnDelete(DeleteBehavior.SetNull);
    }
}
