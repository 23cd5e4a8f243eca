/*
 * Gives business process shares a unique index, so one role on one process can be granted to a
 * given SharedTo value only once; a duplicate grant makes the save fail with a constraint error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.BusinessProcesses.Entities.Share;

namespace WelveLia.Infrastructure.Persistence.Configuration;

/// <summary>
/// Конфигурация разреешения доступа к БП
/// </summary>
public class BusinessProcessShareConfiguration : IEntityTypeConfiguration<BusinessProcessShare>
{
    public void Configure(EntityTypeBuilder<BusinessProcessShare> builder)
    {
        builder.HasIndex(p => new { p.BusinessProcessId, p.Role, p.SharedTo })
            .IsUnique();
    }
}
