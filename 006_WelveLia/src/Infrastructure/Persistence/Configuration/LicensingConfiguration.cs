/*
 * Maps the licensing entities to tables in the Licensing schema. Most classes only set a table
 * name and leave keys and columns to EF Core conventions. The others mark chosen string properties
 * as optional and store them as PostgreSQL text, which has no length limit. The classes are
 * independent and share no state.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Domain.Core.Licensing.Entity;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class PSLicenseConfigConfiguration : IEntityTypeConfiguration<PSLicenseConfig>
{
    public void Configure(EntityTypeBuilder<PSLicenseConfig> builder)
    {
        builder.ToTable("PSLicenseConfigs", SchemaNames.Licensing);
        // LicenseUID is optional, so a config row can be saved without a license identifier.
        builder.Property(x => x.LicenseUID)
            .IsRequired(required: false);

    }
}

public class UserLicenseConfiguration : IEntityTypeConfiguration<UserLicense>
{
    public void Configure(EntityTypeBuilder<UserLicense> builder)
    {
        builder.ToTable("UserLicenses", SchemaNames.Licensing);
        // Each listed column is nullable text, so a name, identifier, hash, license file body or
        // creator value of any length can be stored, and an unset value is saved as NULL rather
        // than rejected.
        builder.Property(x => x.Name)
            .IsRequired(required: false).HasColumnType("text");
        builder.Property(x => x.LicenseUID)
           .IsRequired(required: false).HasColumnType("text");
        builder.Property(x => x.LicenseHash)
            .IsRequired(required: false).HasColumnType("text");
        builder.Property(x => x.LicenseFile)
           .IsRequired(required: false).HasColumnType("text");
        builder.Property(x => x.CreatedBy)
          .IsRequired(required: false).HasColumnType("text");
    }
}

public class UserLicenseRelationshipConfiguration : IEntityTypeConfiguration<UserLicenseRelationship>
{
    public void Configure(EntityTypeBuilder<UserLicenseRelationship> builder)
    {
        builder.ToTable("UserLicenseRelationships", SchemaNames.Licensing);
        // UserId is optional text, so a relationship row may be saved without a user; the history
        // records below treat UserId the same way.
        builder.Property(x => x.UserId)
            .IsRequired(required: false).HasColumnType("text");


    }
}

public class UserLicenseActivationHistoryConfiguration : IEntityTypeConfiguration<UserLicenseActivationHistory>
{
    public void Configure(EntityTypeBuilder<UserLicenseActivationHistory> builder)
    {
        builder.ToTable("UserLicenseActivationHistoryRecords", SchemaNames.Licensing);
        builder.Property(x => x.UserId)
            .IsRequired(required: false).HasColumnType("text");
    }
}

public class MonitorLicenseConfiguration : IEntityTypeConfiguration<MonitorLicense>
{
    public void Configure(EntityTypeBuilder<MonitorLicense> builder)
    {
        // Only the table name is set here; keys and columns of MonitorLicense follow EF Core
        // conventions, as for the history and process mining licenses.
        builder.ToTable("MonitorLicenses", SchemaNames.Licensing);
    }
}

public class MonitorLicenseHistoryConfiguration : IEntityTypeConfiguration<MonitorLicenseHistory>
{
    public void Configure(EntityTypeBuilder<MonitorLicenseHistory> builder)
    {
        builder.ToTable("MonitorLicenseHistoryRecords", SchemaNames.Licensing);
    }
}

public class ProcessMiningLicenseConfiguration : IEntityTypeConfiguration<ProcessMiningLicense>
{
    public void Configure(EntityTypeBuilder<ProcessMiningLicense> builder)
    {
        builder.ToTable("ProcessMiningLicenses", SchemaNames.Licensing);
    }
}
