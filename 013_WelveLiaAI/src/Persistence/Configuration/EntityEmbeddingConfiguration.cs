using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pgvector;
using WelveLia.AI.Models;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public class EntityEmbeddingConfiguration : IEntityTypeConfiguration<EntityEmbedding>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<EntityEmbedding> builder)
    {
        builder.ToTable("EntityEmbeddings");
        builder.HasKey(embedding => embedding.Id);
        builder.Property(embedding => embedding.Text).IsRequired().HasMaxLength(500);
        builder.Property(embedding => embedding.TextHash).IsRequired().HasMaxLength(64);
        builder.Property(embedding => embedding.Kind).IsRequired().HasConversion<string>().HasMaxLength(20);
        // Fixed at 1024 dimensions: vectors of any other length are rejected on insert, and
        // changing the size needs a migration.
        builder.Property(embedding => embedding.Embedding).HasColumnType("vector(1024)");
        // BusinessProcessId: FK to parent scope. Cascade so embedding rows
        // auto-delete when their parent process is removed (they're derived cache
        // data — keeping them orphaned would be useless).
        builder.HasOne(embedding => embedding.BusinessProcess)
            .WithMany()
            .HasForeignKey(embedding => embedding.BusinessProcessId)
            .OnDelete(DeleteBehavior.Cascade);
        // Two partial-unique variants: GLOBAL embeddings (BusinessProcessId IS NULL) dedupe
        // globally, PER-PROCESS embeddings dedupe per parent.
        builder.HasIndex(embedding => new { embedding.TextHash, embedding.Kind, embedding.BusinessProcessId })
            .IsUnique()
            .HasFilter($"\"BusinessProcessId\" IS NOT NULL");
        // A single three-column unique index would not dedupe global rows, because PostgreSQL
        // treats NULLs as distinct. Hence the separate two-column index for the null case.
        builder.HasIndex(embedding => new { embedding.TextHash, embedding.Kind })
            .IsUnique()
            .HasFilter($"\"BusinessProcessId\" IS NULL");
        // SourceId is indexed but not unique, so one source may own several embeddings.
        builder.HasIndex(embedding => embedding.SourceId);
        builder.HasIndex(embedding => embedding.BusinessProcessId);
    }
}
