/*
 * Maps PigActionRequest to the PigActionRequests table. Each request needs an action type, tier,
 * status, JSON parameters and reasoning. It can also carry a result message, a reviewer and an
 * idempotency key. Requests are indexed for lookup by map and context, and deleting their process
 * map also deletes them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Persistence.Configuration;

public class PigActionRequestConfiguration : IEntityTypeConfiguration<PigActionRequest>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigActionRequest> builder)
    {
        builder.ToTable("PigActionRequests");

        builder.HasKey(request => request.Id);

        builder.Property(request => request.ActionType)
            .IsRequired()
            .HasMaxLength(128);

        builder.Property(request => request.Tier)
            .IsRequired()
            .HasMaxLength(32);

        // The filtered unique index on IdempotencyKey below compares Status against the literal
        // text 'Pending' and 'Executed'. Changing how those statuses are spelled in this column
        // changes which rows the uniqueness covers.
        builder.Property(request => request.Status)
            .IsRequired()
            .HasMaxLength(32);

        builder.Property(request => request.ParametersJson)
            .IsRequired();

        builder.Property(request => request.Reasoning)
            .IsRequired();

        builder.Property(request => request.ResultMessage)
            .HasMaxLength(2048);

        builder.Property(request => request.ReviewedBy)
            .HasMaxLength(256);

        // Optional deduplication key.
        builder.Property(request => request.IdempotencyKey)
            .HasMaxLength(256);

        // The first index finds requests by map and discovery context. The second finds them by
        // action type together with the insight they relate to.
        builder.HasIndex(request => new { request.ProcessMapId, request.DiscoveryContextId });
        builder.HasIndex(request => new { request.ActionType, request.RelatedInsightId });

        // Unique among Pending and Executed requests only, so rejected or
        // failed rows don't block a retry.
        builder.HasIndex(request => request.IdempotencyKey)
            .IsUnique()
            .HasFilter("\"Status\" IN ('Pending', 'Executed')");

        // Cascade deletes a map's requests when the map itself is deleted.
        builder.HasOne(request => request.ProcessMap)
            .WithMany()
            .HasForeignKey(request => request.ProcessMapId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
