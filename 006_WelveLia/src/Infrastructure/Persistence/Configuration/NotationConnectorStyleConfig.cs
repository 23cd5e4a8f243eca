/*
 * Maps a connector's style as a dependent row keyed by the connector's Id, with required colours
 * and database defaults for font size, label border visibility and edge type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class NotationConnectorStyleConfig : IEntityTypeConfiguration<NotationConnectorStyle>
{
    public void Configure(EntityTypeBuilder<NotationConnectorStyle> builder)
    {
        // Using the connector's Id as the primary key allows exactly one style row per connector.
        builder.HasKey(p => p.NotationConnectorId);
        builder.Property(p => p.NotationConnectorId).HasColumnOrder(0);
        builder.Property(p => p.EdgeType).IsRequired();
        builder.Property(p => p.LineColor).IsRequired();
        builder.Property(p => p.FontColor).IsRequired();
        // EF Core leaves FontSize out of the insert when it holds its CLR default, so the database
        // then stores 12.
        builder.Property(p => p.FontSize).HasDefaultValue(12);
        // The value on insert is always sent; the database default true applies only to rows inserted outside this model.
        builder.Property(p => p.LabelBorderVisible).HasDefaultValue(true).ValueGeneratedNever();
        builder.Property(p => p.LabelBorderColor).IsRequired();
        builder.Property(p => p.LabelBackgroundColor).IsRequired();
        builder.Property(p => p.EdgeType).IsRequired();
        // The default "step" applies only when EdgeType is null on insert.
        builder.Property(p => p.EdgeType).HasDefaultValue("step");
    }
}
