/*
 * Maps a notation connector with an Id set by the application, a required title, a parent
 * notation, a required one-to-one style and shared property templates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class NotationConnectorConfig : IEntityTypeConfiguration<NotationConnector>
{
    public void Configure(EntityTypeBuilder<NotationConnector> builder)
    {
        builder.HasKey(p => p.Id);
        // ValueGeneratedNever means the Id must be assigned before insert, because the database
        // does not create it.
        builder.Property(p => p.Id).HasColumnOrder(0).ValueGeneratedNever();
        builder.Property(p => p.Title).IsRequired();
        // The connection type is stored as text rather than as a number.
        builder.Property(p => p.ConnectionType).HasConversion<string>();
        builder.HasOne(p => p.Notation)
            .WithMany(p => p.NotationConnectors)
            .HasForeignKey(p => p.NotationId);

        builder.HasOne(p => p.Style)
               .WithOne(p => p.NotationConnector)
               .HasForeignKey<NotationConnectorStyle>(p => p.NotationConnectorId)
               .IsRequired()
               .OnDelete(DeleteBehavior.Cascade);

        // WithMany() has no argument, so templates have no navigation back, and the join table is
        // the shared-type entity NotationConnectorPropertyTemplate.
        builder.HasMany(t => t.PropertyTemplates)
            .WithMany()
            .UsingEntity("NotationConnectorPropertyTemplate");
        
        // A notation can hold only one connector for each pair of title and connection type.
        builder.HasIndex(p => new { p.NotationId, p.Title, p.ConnectionType }).IsUnique();
    }
}
