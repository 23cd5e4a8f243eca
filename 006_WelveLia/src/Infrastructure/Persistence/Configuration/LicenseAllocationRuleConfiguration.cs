/*
 * Maps license allocation rules to a Licensing-schema table with a key the application assigns, a
 * required JSON column for user filters, and a soft-delete filter that hides removed rules from
 * queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class LicenseAllocationRuleConfiguration : IEntityTypeConfiguration<LicenseAllocationRule>
{
    public void Configure(EntityTypeBuilder<LicenseAllocationRule> builder)
    {
        builder.ToTable("LicenseAllocationRules", SchemaNames.Licensing);

        builder.HasKey(p => p.Id);

        // Ids are never generated by EF Core or the database, so callers must set Id before adding
        // a rule.
        builder.Property(p => p.Id).ValueGeneratedNever();
        builder.Property(p => p.Id).HasColumnOrder(0);

        builder.Property(p => p.DateCreated).HasColumnOrder(1);
        builder.Property(x => x.UserFilters)
            .HasColumnType("jsonb")
            .IsRequired(true);
        builder.Property(p => p.Name).IsRequired(true).HasMaxLength(255);
        builder.Property(p => p.Description).HasMaxLength(1000);
        builder.Property(p => p.CreateUserId).IsRequired(true);

        // Rules with either DeleteDate or DeleteUserId set are left out of every query on this
        // entity unless IgnoreQueryFilters is used.
        builder.HasQueryFilter(p => p.DeleteDate == null && p.DeleteUserId == null);

        builder.Property(p => p.LicenseTypes)
            .HasConversion<string>();
    }
}
