using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// EF configuration for <see cref="DocFragment"/>.
/// <list type="bullet">
/// <item>
/// <see cref="DocFragment.Fts"/> is a generated <c>tsvector</c> column —
/// EF Core must treat it as read-only and exclude it from insert / update commands.
/// </item>
/// <item>
/// <see cref="DocFragment.Embedding"/> is the pgvector column. Stored as <c>vector(1024)</c>.
/// </item>
/// </list>
/// </summary>
public class DocFragmentConfiguration : IEntityTypeConfiguration<DocFragment>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<DocFragment> builder)
    {
        builder.ToTable("DocFragments");

        builder.Property(f => f.SectionPath)
            .HasColumnType("text[]");

        builder.Property(f => f.Meta)
            .HasColumnType("jsonb");

        // Stored generated column rebuilt by PostgreSQL on every write. Lang 'ru' selects
        // ru_hybrid, and any other value, including null, selects english; changing the expression
        // needs a migration.
        builder.Property(f => f.Fts)
            .HasColumnType("tsvector")
            .HasComputedColumnSql(
                "to_tsvector((CASE \"Lang\" WHEN 'ru' THEN 'ru_hybrid'::regconfig ELSE 'english'::regconfig END), \"ContentPlain\")",
                stored: true);

        // Every embedding written must have exactly 1024 dimensions, or pgvector rejects the row.
        builder.Property(f => f.Embedding)
            .HasColumnType("vector(1024)");

        // GIN is the index type that serves tsvector match queries on Fts.
        builder.HasIndex(f => f.Fts).HasMethod("gin");
        builder.HasIndex(f => f.DocumentId);
        builder.HasIndex(f => f.Lang);
    }
}
