/*
 * Maps the "ai" schema for EF Core, covering document fragments, indexed-file records,
 * fragment-to-node links and a HybridRow shape that has no table. OnModelCreating sets the default
 * schema and identity strategy, then ConfigureDocFragment configures fragments, links and
 * HybridRow, and ConfigureIndexedFileMetadata configures file records. Column types and the Fts
 * expression here have to match the migration's raw SQL. The search functions refer to the same
 * DocFragments and FragmentNodeMap names and columns.
 */
using Microsoft.EntityFrameworkCore;

using WelveLia.AI.Models;

namespace WelveLia.AI.Persistence;

/// <summary>
/// Options arrive through the primary constructor, so the provider and connection are configured
/// where the context is registered.
/// </summary>
public sealed class AiDbContext(DbContextOptions<AiDbContext> options) : DbContext(options)
{
    /// <summary>
    /// The null! initializers only satisfy nullable analysis; DbContext assigns these sets itself.
    /// </summary>
    public DbSet<DocFragment> DocFragments { get; set; } = null!;
    public DbSet<IndexedFileMetadata> IndexedFileMetadata { get; set; } = null!;
    public DbSet<FragmentNodeMap> FragmentNodeMaps { get; set; } = null!;
    /// <summary>
    /// HybridRow is keyless and has no table, so this set can only be read and never saved.
    /// </summary>
    public DbSet<HybridRow> HybridRows { get; set; } = null!; // view-model для LINQ

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Схема
        modelBuilder.HasDefaultSchema("ai");

        // Affects only integer keys generated on add; every key in this model is uuid, or absent
        // for HybridRow.
        modelBuilder.UseIdentityByDefaultColumns();
        
        ConfigureDocFragment(modelBuilder);
        ConfigureIndexedFileMetadata(modelBuilder);
    }

    private static void ConfigureDocFragment(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DocFragment>(b =>
        {
            b.ToTable("DocFragments", "ai");

            b.Property(e => e.Id)
                .HasColumnType("uuid")
                .ValueGeneratedOnAdd();

            // This must match the migration's computed expression character for character, or the
            // next migration diff would alter the column. It is marked optional because a NULL
            // ContentPlain produces a NULL Fts.
            b.Property(e => e.Fts)
              .HasColumnType("tsvector")
              .HasComputedColumnSql(
                  "to_tsvector((CASE \"Lang\" WHEN 'ru' THEN 'ru_hybrid'::regconfig ELSE 'english'::regconfig END), \"ContentPlain\")",
                  stored: true)
              .ValueGeneratedOnAddOrUpdate()
              .IsRequired(false);

            b.Property(x => x.Lang)
                .HasColumnType("text");

            b.Property(x => x.Kind)
                .HasColumnType("text");

            b.Property(x => x.ContentMd)
                .HasColumnType("text");

            b.Property(x => x.ContentPlain)
                .HasColumnType("text");

            b.Property(x => x.DocumentId)
                .HasColumnType("uuid");

            // jsonb here means the database parses Meta on write, so a value that is not valid
            // JSON is rejected there.
            b.Property(x => x.Meta)
                .HasColumnType("jsonb");

            // pgvector rejects any embedding whose length is not 1024 when it is stored.
            b.Property(x => x.Embedding)
                .HasColumnType("vector(1024)");

            b.Property(x => x.SectionPath)
                .HasColumnType("text[]");

            // Индексы
            b.HasIndex(x => x.DocumentId);
            b.HasIndex(x => x.Lang);
            // Only the B-tree and GIN indexes are declared; the HNSW embedding index exists only
            // in migration SQL.
            b.HasIndex(x => x.Fts).HasMethod("gin");
        });

        modelBuilder.Entity<FragmentNodeMap>(b =>
        {
            b.ToTable("FragmentNodeMap", "ai");

            b.Property(x => x.FragmentId)
                .HasColumnType("uuid");

            b.Property(x => x.NodeId)
                .HasColumnType("uuid");

            b.Property(x => x.Confidence)
                .HasColumnType("real");

            // The database fills CreatedAt with now() when EF leaves it at its default value on
            // insert.
            b.Property(x => x.CreatedAt)
                .HasColumnType("timestamp with time zone")
                .HasDefaultValueSql("now()")
                .ValueGeneratedOnAdd();

            // Индексы
            b.HasKey(x => new { x.FragmentId, x.NodeId }); // Composite PK
            b.HasIndex(x => x.FragmentId);
            b.HasIndex(x => x.NodeId);
        });

        modelBuilder.Entity<HybridRow>(b =>
        {
            // A keyless entity is never change-tracked, so it serves read-only query results.
            b.HasNoKey(); // это view-модель, не таблица
            b.ToTable((string?)null);
            b.ToView((string?)null);

            // Id and DocumentId are bigint here, while the fragment tables use uuid.
            b.Property(x => x.Id)
                .HasColumnType("bigint");

            b.Property(x => x.DocumentId)
                .HasColumnType("bigint");

            b.Property(x => x.Lang)
                .HasColumnType("text");

            b.Property(x => x.Kind)
                .HasColumnType("text");

            b.Property(x => x.ContentMd)
                .HasColumnType("text");

            b.Property(x => x.ContentPlain)
                .HasColumnType("text");

            b.Property(x => x.SectionPath)
                .HasColumnType("text[]");

            b.Property(x => x.Meta)
                .HasColumnType("text");

            b.Property(x => x.Rank)
                .HasColumnType("real");

            b.Property(x => x.Fts)
                .HasColumnType("tsvector");

            b.Property(x => x.Embedding)
                .HasColumnType("vector(1024)");
        });

        // Ассоциации для FragmentNodeMap
        modelBuilder.Entity<FragmentNodeMap>(b =>
                                             {
                                                 // This second Entity<FragmentNodeMap> call adds to
                                                 // the same entity configuration. The link is
                                                 // required, and it cascades when a fragment is
                                                 // deleted.
                                                 b.HasOne(x => x.Fragment)
                                                     .WithMany()
                                                     .HasForeignKey(x => x.FragmentId)
                                                     .OnDelete(DeleteBehavior.Cascade)
                                                     .IsRequired();
                                             });
    }

    /// <summary>
    /// Configures the file-tracking table, matching the columns the migration creates.
    /// </summary>
    private static void ConfigureIndexedFileMetadata(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<IndexedFileMetadata>(b =>
                                                 {
                                                     b.ToTable("IndexedFileMetadata", "ai");

                                                     b.Property(e => e.Id)
                                                         .HasColumnType("uuid");

                                                     b.Property(e => e.DocumentId)
                                                         .HasColumnType("uuid");

                                                     b.Property(e => e.FilePath)
                                                         .HasColumnType("text");

                                                     b.Property(e => e.Checksum)
                                                         .HasColumnType("text");

                                                     b.Property(e => e.IndexedAt)
                                                         .HasColumnType("timestamp with time zone");

                                                     b.Property(e => e.FileSize)
                                                         .HasColumnType("integer");

                                                     b.Property(e => e.LastModified)
                                                         .HasColumnType("text");

                                                     // Индексы
                                                     b.HasIndex(x => x.FilePath).IsUnique();
                                                     // Non-unique, so several files may share a
                                                     // DocumentId. The FilePath index above is unique, so
                                                     // saving a second record for the same path fails
                                                     // with a DbUpdateException.
                                                     b.HasIndex(x => x.DocumentId);
                                                 });
    }
}
