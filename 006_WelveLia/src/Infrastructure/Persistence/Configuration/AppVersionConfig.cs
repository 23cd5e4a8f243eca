/*
 * Seeds one AppVersion row through EF Core model data, which migrations apply.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.Core.Settings.Entity;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class AppVersionConfig : IEntityTypeConfiguration<AppVersion>
{
    public void Configure(EntityTypeBuilder<AppVersion> builder)
    {
        builder.HasData(new List<AppVersion>
        {
            new()
            {
                // Seed rows need an explicit key, and Id 1 identifies this row across later
                // migrations.
                Id = 1, CurrentVersion = "0.9.0"
            }
        });
    }
}
