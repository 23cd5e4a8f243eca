/*
 * Describes to Entity Framework Core how allocation settings are stored. It sets database defaults
 * for the minimum process level and the coefficient, and stores the input format as text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Allocation;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class AllocationSettingsConfiguration : IEntityTypeConfiguration<AllocationSettings>
{
    public void Configure(EntityTypeBuilder<AllocationSettings> builder)
    {
        builder.ToTable("AllocationSettings", SchemaNames.ProcessModeling);

        builder.HasKey(p => p.Id);
        // Keys come from the application and are never generated by the database.
        builder.Property(p => p.Id).ValueGeneratedNever().HasColumnOrder(0);

        builder.Property(p => p.MinProcessLevelNumber).HasDefaultValue(1);

        // The value is saved as its string form rather than as a number.
        builder.Property(p => p.InputFormat).HasConversion<string>();

        // The field link is optional. Deleting the referenced data-set field clears
        // BaseFtePropertyFieldId and keeps these settings.
        builder.HasOne<DataSetField>(p => p.BaseFtePropertyField)
            .WithMany().HasForeignKey(p => p.BaseFtePropertyFieldId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.Property(p => p.Coefficient).HasDefaultValue(1.0m);
    }
}
