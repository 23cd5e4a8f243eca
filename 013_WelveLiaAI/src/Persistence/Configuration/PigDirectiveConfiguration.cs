/*
 * Maps PigDirective to the PigDirectives table. A directive names the signal it reacts to and the
 * action type it triggers, and it stores Tier, Status and Source as strings. It can record the
 * conversation it came from, and it must belong to one business process and one owner user.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public class PigDirectiveConfiguration : IEntityTypeConfiguration<PigDirective>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigDirective> builder)
    {
        builder.ToTable("PigDirectives");

        builder.HasKey(directive => directive.Id);

        builder.Property(directive => directive.Name)
            .IsRequired()
            .HasMaxLength(512);

        builder.Property(directive => directive.Description)
            .IsRequired();

        builder.Property(directive => directive.ReactsToSignal)
            .IsRequired()
            .HasMaxLength(128);

        builder.Property(directive => directive.ActionType)
            .IsRequired()
            .HasMaxLength(64);

        // Tier, Status and Source are written in string form into columns of at most 32
        // characters, so their stored text depends on how each value is spelled.
        builder.Property(directive => directive.Tier)
            .HasConversion<string>()
            .HasMaxLength(32);

        builder.Property(directive => directive.Status)
            .HasConversion<string>()
            .HasMaxLength(32);

        builder.Property(directive => directive.Source)
            .HasConversion<string>()
            .HasMaxLength(32);

        builder.Property(directive => directive.SourceConversationId)
            .HasMaxLength(256);

        builder.Property(directive => directive.BusinessProcessId)
            .IsRequired();

        // Restrict stops a business process from being deleted while any directive still points at
        // it. Execution rows, by contrast, are removed together with their directive.
        builder.HasOne(directive => directive.BusinessProcess)
            .WithMany()
            .HasForeignKey(directive => directive.BusinessProcessId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.Property(directive => directive.OwnerUserId)
            .IsRequired();

        // With this index, lookups of one process's directives can filter by Status.
        builder.HasIndex(directive => new { directive.BusinessProcessId, directive.Status });
    }
}
