/*
 * Sets up PostgreSQL storage for a hybrid document search in the "ai" schema. It installs the
 * unaccent, pg_trgm and vector extensions and a Russian text-search configuration, then creates
 * three tables with their indexes and the SQL functions that merge a full-text ranking with an
 * embedding ranking. Up runs in a fixed order: the extensions and ru_hybrid must exist before
 * DocFragments, because its stored Fts column uses ru_hybrid, and the HNSW index and functions
 * come after the tables they read. Down removes things in reverse order of dependency.
 * BuildTargetModel records the EF model that this migration produces.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;
using WelveLia.AI.Persistence;
using Pgvector;

#nullable disable

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AiDbContext))]
    [Migration("20251009050545_InitialAiModels")]
    public partial class InitialAiModels : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ВАЖНО: расширения создавать ДО ensureschema/builder-секций
            migrationBuilder.Sql("CREATE EXTENSION IF NOT EXISTS unaccent;");
            // pg_trgm is installed and recorded as an extension, but nothing in this migration
            // creates a trigram index or calls its functions.
            migrationBuilder.Sql("CREATE EXTENSION IF NOT EXISTS pg_trgm;");
            // vector supplies the vector(1024) column type and the <=> cosine-distance operator
            // used by the HNSW index and both search functions.
            migrationBuilder.Sql("CREATE EXTENSION IF NOT EXISTS vector;");
            
            // Подготовка русской конфигурации unaccent
            migrationBuilder.Sql(@"
                DO $$
                BEGIN
                    IF NOT EXISTS (SELECT 1 FROM pg_ts_config WHERE cfgname = 'ru_hybrid') THEN
                        CREATE TEXT SEARCH CONFIGURATION ru_hybrid (COPY = russian);
                    END IF;
                END $$;");
            
            // Word and hyphenated-word tokens go through unaccent before russian_stem, so accented
            // and plain spellings reduce to the same lexeme. The IF EXISTS guard skips the change
            // when the configuration could not be created.
            migrationBuilder.Sql(@"
                DO $$
                BEGIN
                    IF EXISTS (SELECT 1 FROM pg_ts_config WHERE cfgname = 'ru_hybrid') THEN
                        ALTER TEXT SEARCH CONFIGURATION ru_hybrid
                        ALTER MAPPING FOR hword, hword_part, word
                        WITH unaccent, russian_stem;
                    END IF;
                END $$;");
            
            // Every table and function below is qualified with "ai", so the schema has to exist
            // before any of them.
            migrationBuilder.EnsureSchema(
                name: "ai");
            
            // These annotations only record the extensions in EF's model. The CREATE EXTENSION
            // statements at the top of Up are what install them, and they run before anything that
            // needs them.
            migrationBuilder.AlterDatabase()
                .Annotation("Npgsql:PostgresExtension:pg_trgm", ",,")
                .Annotation("Npgsql:PostgresExtension:unaccent", ",,")
                .Annotation("Npgsql:PostgresExtension:vector", ",,");
            
            // One row per document fragment. Fts is a stored generated column: a Lang of 'ru'
            // picks ru_hybrid, and any other value, NULL included, picks english, because a NULL
            // Lang never equals 'ru' and falls to ELSE. A NULL ContentPlain gives a NULL Fts.
            // Embedding holds exactly 1024 dimensions.
            migrationBuilder.CreateTable(
                name: "DocFragments",
                schema: "ai",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    Lang = table.Column<string>(type: "text", nullable: true),
                    Kind = table.Column<string>(type: "text", nullable: true),
                    ContentMd = table.Column<string>(type: "text", nullable: true),
                    ContentPlain = table.Column<string>(type: "text", nullable: true),
                    Fts = table.Column<NpgsqlTypes.NpgsqlTsVector>(type: "tsvector", nullable: true, computedColumnSql: "to_tsvector((CASE \"Lang\" WHEN 'ru' THEN 'ru_hybrid'::regconfig ELSE 'english'::regconfig END), \"ContentPlain\")", stored: true),
                    Embedding = table.Column<Vector>(type: "vector(1024)", nullable: true),
                    SectionPath = table.Column<string[]>(type: "text[]", nullable: true),
                    Meta = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Id has no database default, so the application must supply it on insert.
                    table.PrimaryKey("PK_DocFragments", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "FragmentNodeMap",
                schema: "ai",
                columns: table => new
                {
                    FragmentId = table.Column<Guid>(type: "uuid", nullable: false),
                    NodeId = table.Column<Guid>(type: "uuid", nullable: false),
                    Confidence = table.Column<float>(type: "real", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false, defaultValueSql: "now()")
                },
                constraints: table =>
                {
                    // The composite key allows each fragment–node pair only once; inserting the
                    // same pair again violates the key.
                    table.PrimaryKey("PK_FragmentNodeMap", x => new { x.FragmentId, x.NodeId });
                    // Only FragmentId is a foreign key. Deleting a fragment deletes its node
                    // links, while NodeId is not tied to any table.
                    table.ForeignKey(
                        name: "FK_FragmentNodeMap_DocFragments_FragmentId",
                        column: x => x.FragmentId,
                        principalSchema: "ai",
                        principalTable: "DocFragments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // File-level indexing records. DocumentId links to DocFragments.DocumentId by value
            // only, with no foreign key, so deleting here removes no fragments.
            migrationBuilder.CreateTable(
                name: "IndexedFileMetadata",
                schema: "ai",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    FilePath = table.Column<string>(type: "text", nullable: false),
                    Checksum = table.Column<string>(type: "text", nullable: false),
                    IndexedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    FileSize = table.Column<int>(type: "integer", nullable: false),
                    LastModified = table.Column<string>(type: "text", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IndexedFileMetadata", x => x.Id);
                });
            // Serves the filter_doc_id condition and lookups of every fragment in one document.
            migrationBuilder.CreateIndex(
                name: "IX_DocFragments_DocumentId",
                schema: "ai",
                table: "DocFragments",
                column: "DocumentId");

            // A GIN index on the tsvector serves the Fts @@ tsquery match in the full_text stage
            // of both search functions.
            migrationBuilder.CreateIndex(
                name: "IX_DocFragments_Fts",
                schema: "ai",
                table: "DocFragments",
                column: "Fts")
                .Annotation("Npgsql:IndexMethod", "gin");

            // Serves the filter_lang condition of the search functions.
            migrationBuilder.CreateIndex(
                name: "IX_DocFragments_Lang",
                schema: "ai",
                table: "DocFragments",
                column: "Lang");

            migrationBuilder.CreateIndex(
                name: "IX_FragmentNodeMap_FragmentId",
                schema: "ai",
                table: "FragmentNodeMap",
                column: "FragmentId");

            // Supports lookups of fragments by node, such as the filter_node_id EXISTS subquery.
            migrationBuilder.CreateIndex(
                name: "IX_FragmentNodeMap_NodeId",
                schema: "ai",
                table: "FragmentNodeMap",
                column: "NodeId");

            // Unique, so a second row with the same FilePath fails on insert.
            migrationBuilder.CreateIndex(
                name: "IX_IndexedFileMetadata_FilePath",
                schema: "ai",
                table: "IndexedFileMetadata",
                column: "FilePath",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_IndexedFileMetadata_DocumentId",
                schema: "ai",
                table: "IndexedFileMetadata",
                column: "DocumentId");
            // The HNSW index with vector_cosine_ops serves the ORDER BY Embedding <=> q_embedding
            // in the semantic stage. It is not part of the EF model, so Down drops it with raw SQL
            // as well.
            migrationBuilder.Sql(@"
    CREATE INDEX IF NOT EXISTS ix_DocFragments_embedding_hnsw
    ON ""ai"".""DocFragments""
    USING hnsw (""Embedding"" vector_cosine_ops);");
            
            // hybrid_search takes the top k_ft_pool full-text matches and the top k_sem_pool
            // nearest embeddings, each under the same optional filters. It then full-joins the two
            // lists on fragment id and scores each fragment with reciprocal rank fusion:
            // w_ft/(rrf_k+pos) from each list the fragment appears in. With the defaults, a
            // fragment at full-text position 1 and semantic position 3 scores 1/61 + 1/63 ≈
            // 0.0323, and one found only semantically at position 1 scores 1/61 ≈ 0.0164. The rank
            // from the list that missed it is 0. sem_rank is 1 minus the cosine distance. Ties in
            // position are broken by Id, and at most k_results rows come back, each with the first
            // 500 characters as snippet.
            migrationBuilder.Sql(@"CREATE OR REPLACE FUNCTION ""ai"".hybrid_search(
    in q_text          text,
    in q_embedding     vector,
    in q_lang          text default 'ru',
    in k_results       int default 20,
    in k_ft_pool       int default 60,      -- сколько взять из каждого источника
    in k_sem_pool      int default 60,
    in rrf_k           int default 60,
    in w_ft            real default 1.0,
    in w_sem           real default 1.0,
    in filter_lang     text default null,   -- фильтры (язык/документ/узел)
    in filter_doc_id   uuid default null,
    in filter_node_id  uuid default null
)
RETURNS TABLE (
    fragment_id  uuid,
    score        real,
    ft_rank      real,
    sem_rank     real,
    snippet      text,
    meta         text
) 
LANGUAGE sql 
STABLE 
AS $$
with
qts as (
    select plainto_tsquery(
        case q_lang when 'ru' then 'ru_hybrid'::regconfig else 'english'::regconfig end,
        unaccent(q_text)
    ) as tsq
),
full_text as (
    select df.""Id"" as id, ts_rank_cd(df.""Fts"", qts.tsq) as ft_rank,
           df.""ContentPlain"" as content_plain, df.""Meta"" as meta,
           row_number() over (order by ts_rank_cd(df.""Fts"", qts.tsq) desc, df.""Id"") as pos
    from ""ai"".""DocFragments"" df, qts
    where df.""Fts"" @@ qts.tsq
       and (filter_node_id is null or exists (
           select 1 from ""ai"".""FragmentNodeMap"" fnm
           where fnm.""FragmentId"" = df.""Id"" and fnm.""NodeId"" = filter_node_id
       ))
        and (filter_lang is null or df.""Lang"" = filter_lang)
        and (filter_doc_id is null or df.""DocumentId"" = filter_doc_id)
    order by ft_rank desc
    limit k_ft_pool
),
semantic as (
    select df.""Id"" as id, 1.0 - (df.""Embedding"" <=> q_embedding) as sem_rank,  -- конверт в похожесть
           df.""ContentPlain"" as content_plain, df.""Meta"" as meta,
           row_number() over (order by df.""Embedding"" <=> q_embedding asc, df.""Id"") as pos
    from ""ai"".""DocFragments"" df
    where df.""Embedding"" is not null
        and df.""ContentPlain"" is not null
        and (filter_lang is null or df.""Lang"" = filter_lang)
        and (filter_doc_id is null or df.""DocumentId"" = filter_doc_id)
       and (filter_node_id is null or exists (
           select 1 from ""ai"".""FragmentNodeMap"" fnm
           where fnm.""FragmentId"" = df.""Id"" and fnm.""NodeId"" = filter_node_id
       ))
    order by df.""Embedding"" <=> q_embedding asc
    limit k_sem_pool
),
fused as (
    select coalesce(f.id, s.id) as id,
           coalesce(f.ft_rank, 0) as ft_rank,
           coalesce(s.sem_rank, 0) as sem_rank,
           coalesce(1.0/(rrf_k + f.pos), 0) * w_ft
         + coalesce(1.0/(rrf_k + s.pos), 0) * w_sem as score,
           coalesce(f.content_plain, s.content_plain) as content_plain,
           coalesce(f.meta, s.meta) as meta
    from full_text f
    full join semantic s on s.id = f.id
)
select id as fragment_id, score, ft_rank, sem_rank,
       substr(content_plain, 1, 500) as snippet, meta
from fused
order by score desc
limit k_results;
$$;");

            // Ranks fragments exactly as hybrid_search does and adds highlighted_snippet. When
            // ft_rank > 0, ts_headline marks query terms using the q_lang configuration, not the
            // row's Lang. Its option string is assembled from the parameters; the defaults give
            // MaxWords=35,MinWords=15,ShortWord=3 with at most two fragments joined by "...".
            // Semantic-only rows instead get their first 200 characters plus "...". The qts CTE
            // has a single row, so the cross join in the final select repeats no rows.
            migrationBuilder.Sql(@"CREATE OR REPLACE FUNCTION ""ai"".hybrid_search_with_highlight(
    in q_text          text,
    in q_embedding     vector,
    in q_lang          text default 'ru',
    in k_results       int default 20,
    in k_ft_pool       int default 60,
    in k_sem_pool      int default 60,
    in rrf_k           int default 60,
    in w_ft            real default 1.0,
    in w_sem           real default 1.0,
    in filter_lang     text default null,
    in filter_doc_id   uuid default null,
    in filter_node_id  uuid default null,
    in highlight_max_words int default 35,
    in highlight_min_words int default 15,
    in highlight_short_word int default 3
)
RETURNS TABLE (
    fragment_id  uuid,
    score        real,
    ft_rank      real,
    sem_rank     real,
    snippet      text,
    highlighted_snippet text,
    meta         text
) 
LANGUAGE sql 
STABLE 
AS $$
with
qts as (
    select plainto_tsquery(
        case q_lang when 'ru' then 'ru_hybrid'::regconfig else 'english'::regconfig end,
        unaccent(q_text)
    ) as tsq
),
full_text as (
    select df.""Id"" as id, ts_rank_cd(df.""Fts"", qts.tsq) as ft_rank,
           df.""ContentPlain"" as content_plain, df.""Meta"" as meta,
           row_number() over (order by ts_rank_cd(df.""Fts"", qts.tsq) desc, df.""Id"") as pos
    from ""ai"".""DocFragments"" df, qts
    where df.""Fts"" @@ qts.tsq
        and (filter_lang is null or df.""Lang"" = filter_lang)
        and (filter_doc_id is null or df.""DocumentId"" = filter_doc_id)
        and (filter_node_id is null or exists (
            select 1 from ""ai"".""FragmentNodeMap"" fnm
            where fnm.""FragmentId"" = df.""Id"" and fnm.""NodeId"" = filter_node_id
        ))
    order by ft_rank desc
    limit k_ft_pool
),
semantic as (
    select df.""Id"" as id, 1.0 - (df.""Embedding"" <=> q_embedding) as sem_rank,
           df.""ContentPlain"" as content_plain, df.""Meta"" as meta,
           row_number() over (order by df.""Embedding"" <=> q_embedding asc, df.""Id"") as pos
    from ""ai"".""DocFragments"" df
    where df.""Embedding"" is not null
        and df.""ContentPlain"" is not null
        and (filter_lang is null or df.""Lang"" = filter_lang)
        and (filter_doc_id is null or df.""DocumentId"" = filter_doc_id)
        and (filter_node_id is null or exists (
            select 1 from ""ai"".""FragmentNodeMap"" fnm
            where fnm.""FragmentId"" = df.""Id"" and fnm.""NodeId"" = filter_node_id
        ))
    order by df.""Embedding"" <=> q_embedding asc
    limit k_sem_pool
),
fused as (
    select coalesce(f.id, s.id) as id,
           coalesce(f.ft_rank, 0) as ft_rank,
           coalesce(s.sem_rank, 0) as sem_rank,
           coalesce(1.0/(rrf_k + f.pos), 0) * w_ft
         + coalesce(1.0/(rrf_k + s.pos), 0) * w_sem as score,
           coalesce(f.content_plain, s.content_plain) as content_plain,
           coalesce(f.meta, s.meta) as meta
    from full_text f
    full join semantic s on s.id = f.id
)
select id as fragment_id, score, ft_rank, sem_rank,
       substr(content_plain, 1, 500) as snippet,
       case 
           when ft_rank > 0 then 
               ts_headline(
                   case q_lang when 'ru' then 'ru_hybrid'::regconfig else 'english'::regconfig end,
                   content_plain,
                   qts.tsq,
                   'MaxWords=' || highlight_max_words || 
                   ',MinWords=' || highlight_min_words || 
                   ',ShortWord=' || highlight_short_word ||
                   ',MaxFragments=2,FragmentDelimiter=...'
               )
           else substr(content_plain, 1, 200) || '...'
       end as highlighted_snippet,
       meta
from fused, qts
order by score desc
limit k_results;
$$;");

            // Returns fixed text copies of the two search functions' default parameters and reads
            // no table. Changing a default in a function therefore means editing this list too, or
            // callers will see stale values.
            migrationBuilder.Sql(@"CREATE OR REPLACE FUNCTION ""ai"".get_search_config()
RETURNS TABLE (
    config_key text,
    config_value text
) 
LANGUAGE sql 
STABLE 
AS $$
SELECT * FROM (VALUES 
    ('default_rrf_k', '60'),
    ('default_w_ft', '1.0'),
    ('default_w_sem', '1.0'),
    ('default_k_results', '20'),
    ('default_k_ft_pool', '60'),
    ('default_k_sem_pool', '60'),
    ('highlight_max_words', '35'),
    ('highlight_min_words', '15'),
    ('highlight_short_word', '3')
) AS t(config_key, config_value);
$$;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping by name without an argument list works only while the function name is not
            // overloaded in the schema.
            migrationBuilder.Sql(@"DROP FUNCTION IF EXISTS ""ai"".hybrid_search;");
            migrationBuilder.Sql(@"DROP FUNCTION IF EXISTS ""ai"".hybrid_search_with_highlight;");
            migrationBuilder.Sql(@"DROP FUNCTION IF EXISTS ""ai"".get_search_config;");
            // The HNSW index is dropped explicitly because it was created outside the EF table
            // definitions.
            migrationBuilder.Sql(@"DROP INDEX IF EXISTS ""ai"".ix_DocFragments_embedding_hnsw;");
            // FragmentNodeMap is dropped before DocFragments because its foreign key references
            // DocFragments.
            migrationBuilder.DropTable(
                name: "FragmentNodeMap",
                schema: "ai");

            migrationBuilder.DropTable(
                name: "DocFragments",
                schema: "ai");

            // The ru_hybrid configuration, the schema and the extensions created in Up stay in
            // place after Down.
            migrationBuilder.DropTable(
                name: "IndexedFileMetadata",
                schema: "ai");
        }
    }
    
    public partial class InitialAiModels
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // 63 is PostgreSQL's identifier length limit, so EF shortens generated names to fit.
            modelBuilder
                .HasDefaultSchema("ai")
                .HasAnnotation("ProductVersion", "8.0.11")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Mirrors the extension annotations that Up writes through AlterDatabase.
            NpgsqlModelBuilderExtensions.HasPostgresExtension(modelBuilder, "pg_trgm");
            NpgsqlModelBuilderExtensions.HasPostgresExtension(modelBuilder, "unaccent");
            NpgsqlModelBuilderExtensions.HasPostgresExtension(modelBuilder, "vector");
            // The identity strategy applies only to integer key columns generated on add; the uuid
            // keys here do not use it.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // The snapshot of DocFragment records Meta as jsonb.
            modelBuilder.Entity("WelveLia.Infrastructure.Ai.Models.DocFragment", b =>
                {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("ContentMd")
                    .HasColumnType("text");

                b.Property<string>("ContentPlain")
                    .HasColumnType("text");

                b.Property<Guid>("DocumentId")
                    .HasColumnType("uuid");

                b.Property<Vector>("Embedding")
                    .HasColumnType("vector(1024)");

                // Generated on add and update means EF never writes Fts and reads it back after
                // each save; the expression must match the one in Up exactly.
                b.Property<NpgsqlTsVector>("Fts")
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("tsvector")
                    .HasComputedColumnSql("to_tsvector((CASE \"Lang\" WHEN 'ru' THEN 'ru_hybrid'::regconfig ELSE 'english'::regconfig END), \"ContentPlain\")", true);

                b.Property<string>("Kind")
                    .HasColumnType("text");

                b.Property<string>("Lang")
                    .HasColumnType("text");

                b.Property<string>("Meta")
                    .HasColumnType("jsonb");

                b.Property<string[]>("SectionPath")
                    .HasColumnType("text[]");

                b.HasKey("Id");

                b.HasIndex("DocumentId");

                b.HasIndex("Fts");

                // HasIndex with the same property returns the existing Fts index builder, so this
                // sets gin on the single Fts index rather than adding a second one.
                NpgsqlIndexBuilderExtensions.HasMethod(b.HasIndex("Fts"), "gin");

                b.HasIndex("Lang");

                b.ToTable("DocFragments", "ai");
                });

            // Stores links between fragments and nodes, keyed by the fragment–node pair.
            modelBuilder.Entity("WelveLia.Infrastructure.Ai.Models.FragmentNodeMap", b =>
                {
                b.Property<Guid>("FragmentId")
                    .HasColumnType("uuid");

                b.Property<Guid>("NodeId")
                    .HasColumnType("uuid");

                // When EF leaves CreatedAt at its default value on insert, the database fills it
                // with now().
                b.Property<DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<float>("Confidence")
                    .HasColumnType("real");

                b.HasKey("FragmentId", "NodeId");

                b.HasIndex("FragmentId");

                b.HasIndex("NodeId");

                b.ToTable("FragmentNodeMap", "ai");
                });

            // HybridRow has no table or view, so migrations create nothing for it. Its Id and
            // DocumentId are bigint, unlike the uuid columns of DocFragments.
            modelBuilder.Entity("WelveLia.Infrastructure.Ai.Models.HybridRow", b =>
                {
                b.Property<long>("Id")
                    .HasColumnType("bigint");

                b.Property<string>("ContentMd")
                    .HasColumnType("text");

                b.Property<string>("ContentPlain")
                    .HasColumnType("text");

                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                b.Property<string>("Embedding")
                    .HasColumnType("vector(1024)");

                b.Property<NpgsqlTsVector>("Fts")
                    .HasColumnType("tsvector");

                b.Property<string>("Kind")
                    .HasColumnType("text");

                b.Property<string>("Lang")
                    .HasColumnType("text");

                b.Property<string>("Meta")
                    .HasColumnType("text");

                b.Property<float>("Rank")
                    .HasColumnType("real");

                b.Property<string[]>("SectionPath")
                    .HasColumnType("text[]");

                // Setting both table and view to null keeps the type in the model without any
                // mapped database object.
                b.ToTable((string)null);
                b.ToView((string)null);
                });

            // Required navigation: every link needs an existing fragment, and deleting the
            // fragment cascades to its links. WithMany() with no argument means DocFragment has no
            // collection of links.
            modelBuilder.Entity("WelveLia.Infrastructure.Ai.Models.FragmentNodeMap", b =>
                {
                b.HasOne("WelveLia.Infrastructure.Ai.Models.DocFragment", "Fragment")
                    .WithMany()
                    .HasForeignKey("FragmentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Fragment");
                });
        }
    }
}
