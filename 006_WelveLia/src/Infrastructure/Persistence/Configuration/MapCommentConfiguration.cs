/*
 * Maps comments on maps to the MapComments table in the ProcessModeling schema. It sets required
 * fields, a 10,000-character text cap and defaults for Section and AuthorRoles. LinkedElements is
 * stored as jsonb text, and replies are modelled as a self-reference. Deletes cascade to comments
 * from their parent comment, map or branch. Indexes cover lookups by map, author, branch, and map
 * plus section.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Enums;
using System.Text.Json;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class MapCommentConfiguration : IEntityTypeConfiguration<MapComment>
{
    public void Configure(EntityTypeBuilder<MapComment> builder)
    {
        builder.ToTable("MapComments", SchemaNames.ProcessModeling);

        builder.HasKey(e => e.Id);

        builder.Property(e => e.MapId).IsRequired();
        builder.Property(e => e.CreatedOnBranchId).IsRequired();
        builder.Property(e => e.AuthorUserId).IsRequired();
        builder.Property(e => e.Text).IsRequired().HasMaxLength(10_000);
        builder.Property(e => e.CreatedAt).IsRequired();
        // EF leaves the column out of INSERTs when the property holds its CLR default, so the
        // database default is used instead.
        builder.Property(e => e.Section).HasDefaultValue(CommentSection.Info);
        builder.Property(e => e.AuthorRoles).HasDefaultValue(CommentAuthorRole.AdHoc);

        // The list is serialized with default System.Text.Json options, and a JSON null reads back
        // as an empty list. The comparer checks equality by serialized JSON and snapshots through
        // a serialize-deserialize round trip. Because of that, in-place edits such as adding an
        // element are seen as changes and saved.
        builder.Property(e => e.LinkedElements)
            .HasColumnType("jsonb")
            .HasConversion<string>(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                v => JsonSerializer.Deserialize<List<CommentLinkedElement>>(v, (JsonSerializerOptions?)null)
                    ?? new List<CommentLinkedElement>(),
                new ValueComparer<List<CommentLinkedElement>>(
                    (a, b) => JsonSerializer.Serialize(a, (JsonSerializerOptions?)null)
                        == JsonSerializer.Serialize(b, (JsonSerializerOptions?)null),
                    v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null).GetHashCode(),
                    v => JsonSerializer.Deserialize<List<CommentLinkedElement>>(
                            JsonSerializer.Serialize(v, (JsonSerializerOptions?)null), (JsonSerializerOptions?)null)
                        ?? new List<CommentLinkedElement>()));

        // Deleting a comment cascades to its replies, and from them to their own replies.
        builder.HasOne(e => e.ParentComment)
            .WithMany(e => e.Replies)
            .HasForeignKey(e => e.ParentCommentId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting the map, or the branch configured below, removes its comments.
        builder.HasOne(e => e.Map)
            .WithMany()
            .HasForeignKey(e => e.MapId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(e => e.CreatedOnBranch)
            .WithMany()
            .HasForeignKey(e => e.CreatedOnBranchId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(e => e.MapId);
        builder.HasIndex(e => e.AuthorUserId);
        builder.HasIndex(e => e.CreatedOnBranchId);
        // This composite index serves queries that filter comments of one map by section.
        builder.HasIndex(e => new { e.MapId, e.Section });
    }
}
