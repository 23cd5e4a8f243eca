/*
 * Maps process themes to the ProcessThemes table, storing TopOperations as a text array.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class ProcessThemeRecordConfiguration : IEntityTypeConfiguration<ProcessThemeRecord>
{
    public void Configure(EntityTypeBuilder<ProcessThemeRecord> builder)
    {
        builder.ToTable("ProcessThemes");

        builder.HasKey(theme => theme.Id);
        // This run and local id index is not unique, so the database does not stop two themes in
        // one run from sharing a local id.
        builder.HasIndex(theme => new { theme.RunId, theme.LocalId });

        builder.Property(theme => theme.TopOperations)
            .HasColumnType("text[]");
    }
}
