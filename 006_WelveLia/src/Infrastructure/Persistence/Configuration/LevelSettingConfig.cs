/*
 * Gives each level setting a collection of templates that are deleted along with it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class LevelSettingConfig : IEntityTypeConfiguration<LevelSetting>
{
    public void Configure(EntityTypeBuilder<LevelSetting> builder)
    {
        builder
            .HasMany(u => u.Templates)
            .WithOne()
            .OnDelete(DeleteBehavior.Cascade);
    }
}
