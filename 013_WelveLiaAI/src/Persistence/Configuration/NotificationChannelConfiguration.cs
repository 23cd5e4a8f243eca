/*
 * Maps NotificationChannel to the NotificationChannels table. Each channel has a required name, a
 * channel type and ConfigJson text, and must belong to one business process and one owner user.
 */
using WelveLia.AI.Models.Graph;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WelveLia.AI.Persistence.Configuration;

public class NotificationChannelConfiguration : IEntityTypeConfiguration<NotificationChannel>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<NotificationChannel> builder)
    {
        builder.ToTable("NotificationChannels");

        builder.HasKey(channel => channel.Id);
        builder.Property(channel => channel.Name).IsRequired().HasMaxLength(256);
        builder.Property(channel => channel.ChannelType).IsRequired().HasMaxLength(64);
        builder.Property(channel => channel.ConfigJson).IsRequired();

        builder.Property(channel => channel.BusinessProcessId)
            .IsRequired();

        // Restrict blocks deleting a business process while any channel still points at it.
        builder.HasOne(channel => channel.BusinessProcess)
            .WithMany()
            .HasForeignKey(channel => channel.BusinessProcessId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.Property(channel => channel.OwnerUserId)
            .IsRequired();
        // These indexes serve lookups of a process's channels, and the second one also lets that
        // lookup filter by IsActive.
        builder.HasIndex(channel => channel.BusinessProcessId);
        builder.HasIndex(channel => new { channel.BusinessProcessId, channel.IsActive });
    }
}
