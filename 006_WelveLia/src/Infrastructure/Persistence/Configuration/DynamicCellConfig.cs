/*
 * Links a dynamic cell to its source cell, another dynamic cell that lists the cells bound to it
 * in SourceBindedCells.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class DynamicCellConfig : IEntityTypeConfiguration<DynamicCell>
{
    public void Configure(EntityTypeBuilder<DynamicCell> builder)
    {
        builder
            .HasOne(g => g.SourceCell)
            .WithMany(t => t.SourceBindedCells);

    }
}
