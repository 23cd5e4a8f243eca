/*
 * Maps ActivePointer with MapId as the primary key, so each map has at most one row, and adds a
 * non-unique BranchId index that many maps may share.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Projections.Models;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class ActivePointerConfig : IEntityTypeConfiguration<ActivePointer>
{
    public void Configure(EntityTypeBuilder<ActivePointer> builder)
    {
        builder.HasKey(x => x.MapId);
        builder.HasIndex(x => x.BranchId);
    }
}
