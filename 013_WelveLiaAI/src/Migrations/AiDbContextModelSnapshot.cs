#pragma warning disable 219, 612, 618
#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using NpgsqlTypes;
using Pgvector;
using System.Text.Json;
using WelveLia.AI.Models.CorporateMemoryLearning;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Migrations;

/// <summary>
/// Snapshot of the current model shape for the AI DbContext.
/// </summary>
[DbContext(typeof(AiDbContext))]
internal partial class AiDbContextModelSnapshot : ModelSnapshot
{
    /// <summary>
    /// EF Core creates the snapshot through this parameterless constructor and reads the model only
    /// through BuildModel. The class holds no state of its own.
    /// </summary>
    public AiDbContextModelSnapshot()
    {
    }

    /// <summary>
    /// Builds the model in a fixed order: model-wide settings and extensions, then each entity's
    /// columns, key, indexes and table, then foreign keys, then navigations. Later passes name
    /// entities by their full type-name strings, and calling Entity again with a name already used
    /// extends that entity instead of creating a new one.
    /// </summary>
    protected override void BuildModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        // Sets "ai" as the default schema; every ToTable call below also names "ai" explicitly.
        // Relational:MaxIdentifierLength 63 matches PostgreSQL's limit on identifier length, so EF
        // shortens any generated index or constraint name longer than 63 characters.
        modelBuilder
            .HasDefaultSchema("ai")
            .HasAnnotation("ProductVersion", "10.0.15")
            .HasAnnotation("Relational:MaxIdentifierLength", 63);

        // Migrations create these PostgreSQL extensions when they are missing. The vector
        // extension supplies the vector(1024) column type used by DocFragments, EntityEmbeddings
        // and the keyless HybridRow shape.
        NpgsqlModelBuilderExtensions.HasPostgresExtension(modelBuilder, "pg_trgm");
        NpgsqlModelBuilderExtensions.HasPostgresExtension(modelBuilder, "unaccent");
        NpgsqlModelBuilderExtensions.HasPostgresExtension(modelBuilder, "vector");
        // Makes identity by default the strategy for integer properties generated on add. A
        // property can override it: BiExport.Number states it explicitly, and IngestionEvent.Id
        // switches to identity always.
        NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

        modelBuilder.Entity("WelveLia.AI.Models.CorporateMemoryLearning.ActionOutcome", b =>
            {
                // A Guid key marked ValueGeneratedOnAdd with no database default is generated by
                // EF on the client when an entity is added with Guid.Empty. The database never
                // fills it. Most entities below follow this pattern.
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                // Every DateTime mapped to timestamp with time zone must carry DateTimeKind.Utc
                // when Npgsql writes it, and Npgsql rejects Local or Unspecified values for this
                // column type. This applies to all such columns in this model.
                b.Property<DateTime?>("ActionDate")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("ActionTaken")
                    .HasMaxLength(2000)
                    .HasColumnType("character varying(2000)");

                // numeric without precision or scale stores a decimal exactly, at whatever scale
                // the value has. Both ROI columns are nullable, so a missing estimate is stored as
                // NULL, not 0.
                b.Property<decimal?>("AiEstimatedRoi")
                    .HasColumnType("numeric");

                b.Property<DateTime?>("CompletedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("MeasuredResult")
                    .HasMaxLength(2000)
                    .HasColumnType("character varying(2000)");

                b.Property<double?>("MetricAfter")
                    .HasColumnType("double precision");

                b.Property<double?>("MetricBefore")
                    .HasColumnType("double precision");

                b.Property<string>("MetricName")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                // ProcessName is required and limited to 512 characters. EF does not check the
                // length before saving, so an overlong value fails in the database when the row is
                // inserted.
                b.Property<string>("ProcessName")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<string>("Recommendation")
                    .IsRequired()
                    .HasMaxLength(2000)
                    .HasColumnType("character varying(2000)");

                b.Property<string>("RecommendationType")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                // SourceDirectiveId and SourceInsightId are plain nullable uuids with no foreign
                // key in this model. The database therefore does not check that they point at an
                // existing directive or insight.
                b.Property<Guid?>("SourceDirectiveId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("SourceInsightId")
                    .HasColumnType("uuid");

                // Status is unbounded text here, unlike the entities below whose status columns
                // are varchar(16) to varchar(32).
                b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<decimal?>("UserConfirmedRoi")
                    .HasColumnType("numeric");

                b.HasKey("Id");

                // These two single-column indexes are not unique, so one process can have many
                // outcomes and many outcomes can share a status.
                b.HasIndex("ProcessName");

                b.HasIndex("Status");

                b.ToTable("ActionOutcomes", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.CorporateMemoryLearning.AnalysisSnapshot", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                // ActivitySetHash is optional and limited to 128 characters; no index covers it,
                // so lookups by hash scan the table.
                b.Property<string>("ActivitySetHash")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.Property<DateTime>("AnalyzedAt")
                    .HasColumnType("timestamp with time zone");

                // The bottleneck list is stored as one jsonb document per row. The column is NOT
                // NULL, so a snapshot with no bottlenecks must store an empty list rather than
                // null.
                b.Property<List<SnapshotBottleneck>>("Bottlenecks")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.Property<double?>("ConformanceFitness")
                    .HasColumnType("double precision");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // DataPeriodFrom and DataPeriodTo are required timestamps, so every snapshot
                // records the data window it covers.
                b.Property<DateTime>("DataPeriodFrom")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime>("DataPeriodTo")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("DataSourceType")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<double?>("DriftDistance")
                    .HasColumnType("double precision");

                // TimeSpan values map to PostgreSQL interval. Both cycle-time columns are
                // nullable, so a snapshot can be stored without them.
                b.Property<TimeSpan?>("MedianCycleTime")
                    .HasColumnType("interval");

                b.Property<TimeSpan?>("P95CycleTime")
                    .HasColumnType("interval");

                // PigGraphVersionId is a nullable uuid with no foreign key in this model, so it is
                // not checked against PigProcessMaps.
                b.Property<Guid?>("PigGraphVersionId")
                    .HasColumnType("uuid");

                b.Property<string>("ProcessName")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<int?>("TotalCases")
                    .HasColumnType("integer");

                b.Property<int?>("TotalVariants")
                    .HasColumnType("integer");

                b.HasKey("Id");

                // AnalyzedAt and ProcessName are indexed separately and neither index is unique,
                // so the same process can be analysed many times.
                b.HasIndex("AnalyzedAt");

                b.HasIndex("ProcessName");

                b.ToTable("AnalysisSnapshots", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.CorporateMemoryLearning.CalibratedThreshold", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTime>("CalibratedAt")
                    .HasColumnType("timestamp with time zone");

                // Confidence and Direction are required but unbounded text, while MetricName is
                // limited to 128 characters.
                b.Property<string>("Confidence")
                    .IsRequired()
                    .HasColumnType("text");

                // CriticalBound, WarningBound and the P25, median and P75 values are non-nullable
                // doubles, so a stored threshold always carries all five numbers.
                b.Property<double>("CriticalBound")
                    .HasColumnType("double precision");

                b.Property<int>("DataPoints")
                    .HasColumnType("integer");

                b.Property<string>("Direction")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<double>("MedianValue")
                    .HasColumnType("double precision");

                b.Property<string>("MetricName")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.Property<double>("P25Value")
                    .HasColumnType("double precision");

                b.Property<double>("P75Value")
                    .HasColumnType("double precision");

                b.Property<string>("ProcessName")
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                // UserOverrideJson is nullable jsonb, so PostgreSQL rejects any text that is not
                // valid JSON, and a row can have no override at all.
                b.Property<string>("UserOverrideJson")
                    .HasColumnType("jsonb");

                b.Property<double>("WarningBound")
                    .HasColumnType("double precision");

                b.Property<int>("WindowSize")
                    .HasColumnType("integer");

                b.HasKey("Id");

                // The pair ProcessName and MetricName is unique. ProcessName is nullable, and
                // PostgreSQL treats NULLs as distinct in unique indexes, so this uniqueness
                // applies only to rows that have a non-null ProcessName.
                b.HasIndex("ProcessName", "MetricName")
                    .IsUnique();

                b.ToTable("CalibratedThresholds", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.CorporateMemoryLearning.InsightFeedback", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("DismissReason")
                    .HasColumnType("text");

                b.Property<string>("Feedback")
                    .IsRequired()
                    .HasColumnType("text");

                // InsightId is indexed but is not a foreign key in this model, so feedback rows
                // are not checked against any insights table.
                b.Property<Guid>("InsightId")
                    .HasColumnType("uuid");

                b.Property<string>("InsightType")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.Property<string>("UserComment")
                    .HasMaxLength(2000)
                    .HasColumnType("character varying(2000)");

                // UserId is a required string of at most 256 characters, not a uuid like the
                // OwnerUserId columns of other entities.
                b.Property<string>("UserId")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.HasKey("Id");

                b.HasIndex("InsightId");

                // InsightId and InsightType are indexed separately and neither index is unique, so
                // one insight can receive any number of feedback rows.
                b.HasIndex("InsightType");

                b.ToTable("InsightFeedbacks", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Discovery.DiscoveryPipelineRun", b =>
            {
                // Here the Guid key also has a database default of gen_random_uuid(). Because of
                // that default, EF does not generate the value on the client: when Id is left as
                // Guid.Empty, EF omits it from the INSERT and reads back the server-generated
                // value.
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid")
                    .HasDefaultValueSql("gen_random_uuid()");

                // The result payloads are split between text and jsonb columns. Only the jsonb
                // columns are checked as JSON on write and can be queried with PostgreSQL's JSON
                // operators.
                b.Property<string>("BacktestReportJson")
                    .HasColumnType("text");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<string>("CaseRiskJson")
                    .HasColumnType("text");

                b.Property<DateTime?>("CompletedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("CompletenessReportJson")
                    .HasColumnType("jsonb");

                // DataSourceType here is limited to 50 characters, while AnalysisSnapshot's column
                // of the same name allows 256.
                b.Property<string>("DataSourceType")
                    .HasMaxLength(50)
                    .HasColumnType("character varying(50)");

                b.Property<DateTime?>("DataSpanEndUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime?>("DataSpanStartUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<long?>("DurationMs")
                    .HasColumnType("bigint");

                b.Property<string>("EnrichedDfgJson")
                    .HasColumnType("jsonb");

                b.Property<string>("Error")
                    .HasColumnType("text");

                b.Property<string>("ForwardForecastJson")
                    .HasColumnType("text");

                b.Property<string>("KpiResultsJson")
                    .HasColumnType("text");

                // ModuleResults is mapped from a JsonDocument, which Npgsql reads and writes
                // directly as jsonb.
                b.Property<JsonDocument>("ModuleResults")
                    .HasColumnType("jsonb");

                b.Property<string>("PerformanceResultsJson")
                    .HasColumnType("jsonb");

                b.Property<Guid?>("PigProcessMapId")
                    .HasColumnType("uuid");

                b.Property<string>("ProcessName")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)");

                b.Property<int>("SignalCount")
                    .HasColumnType("integer");

                b.Property<string>("StableLayoutModelJson")
                    .HasColumnType("jsonb");

                b.Property<DateTime>("StartedAt")
                    .HasColumnType("timestamp with time zone");

                // Status must fit in 20 characters and TriggerSource in 32; both are required.
                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("character varying(20)");

                b.Property<string>("TriggerSource")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<Guid?>("TriggeredByUserId")
                    .HasColumnType("uuid");

                b.Property<string>("ValueResultsJson")
                    .HasColumnType("text");

                b.HasKey("Id");

                // A descending index on StartedAt supports listing the newest runs first across
                // all processes.
                b.HasIndex("StartedAt")
                    .IsDescending();

                // IsDescending(false, true) keeps BusinessProcessId ascending and makes StartedAt
                // descending, so one process's runs can be read newest first straight from the
                // index.
                b.HasIndex("BusinessProcessId", "StartedAt")
                    .IsDescending(false, true);

                b.ToTable("DiscoveryPipelineRuns", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.DocFragment", b =>
            {
                // The fragment Id has no database default. VectorStoreService supplies it, and ON
                // CONFLICT on this key is what makes its upsert update an existing fragment.
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("ContentMd")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("ContentPlain")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid>("DocumentId")
                    .HasColumnType("uuid");

                // The embedding column is NOT NULL and holds exactly 1024 dimensions. pgvector
                // rejects a vector of any other length, so the embeddings written here must be
                // 1024 floats long.
                b.Property<Vector>("Embedding")
                    .IsRequired()
                    .HasColumnType("vector(1024)");

                // Fts is a stored generated column (the true argument) that PostgreSQL recomputes
                // from ContentPlain on every insert and update, and EF never writes it. Rows whose
                // Lang is 'ru' are parsed with the ru_hybrid text-search configuration, which must
                // exist in the database. Every other Lang value, for example 'de', is parsed with
                // english.
                b.Property<NpgsqlTsVector>("Fts")
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("tsvector")
                    .HasComputedColumnSql("to_tsvector((CASE \"Lang\" WHEN 'ru' THEN 'ru_hybrid'::regconfig ELSE 'english'::regconfig END), \"ContentPlain\")", true);

                b.Property<string>("Kind")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Lang")
                    .IsRequired()
                    .HasColumnType("text");

                // Meta is required jsonb; VectorStoreService writes "{}" when a fragment has no
                // meta.
                b.Property<string>("Meta")
                    .IsRequired()
                    .HasColumnType("jsonb");

                // SectionPath is a PostgreSQL text[] array stored in the row, not a separate
                // table. The column is NOT NULL, so an empty array stands for a fragment with no
                // section path.
                b.PrimitiveCollection<string[]>("SectionPath")
                    .IsRequired()
                    .HasColumnType("text[]");

                b.HasKey("Id");

                // VectorStoreService's delete by document and its document filter in vector search
                // both select fragments by DocumentId, and this index serves those lookups.
                b.HasIndex("DocumentId");

                // This call and the next HasIndex("Fts") call configure the same index, because
                // HasIndex on an identical column list returns the existing index. The second call
                // only sets its method to GIN, which full-text matching against a tsvector needs.
                b.HasIndex("Fts");

                NpgsqlIndexBuilderExtensions.HasMethod(b.HasIndex("Fts"), "gin");

                // Lang is indexed for the language filter that vector search adds when a language
                // is given.
                b.HasIndex("Lang");

                b.ToTable("DocFragments", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.EntityEmbedding", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid?>("BusinessProcessId")
                    .HasColumnType("uuid");

                // CreatedAt has now() as its database default and is generated on add. EF omits it
                // from the INSERT while it holds default(DateTime), and the database stores the
                // start time of the transaction.
                b.Property<DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<Vector>("Embedding")
                    .IsRequired()
                    .HasColumnType("vector(1024)");

                // Kind is limited to 20 characters and Text to 500, so longer source text must be
                // shortened before it is embedded and stored here.
                b.Property<string>("Kind")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("character varying(20)");

                b.Property<Guid?>("SourceId")
                    .HasColumnType("uuid");

                b.Property<string>("Text")
                    .IsRequired()
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                b.Property<string>("TextHash")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.HasKey("Id");

                b.HasIndex("BusinessProcessId");

                b.HasIndex("SourceId");

                // Two partial unique indexes split the rows by whether BusinessProcessId is NULL.
                // PostgreSQL treats NULLs as distinct, so one unique index over all three columns
                // would allow duplicate global rows. With this split, a global row is unique per
                // TextHash and Kind, for example only one ('h1', 'activity') row with no process.
                b.HasIndex("TextHash", "Kind")
                    .IsUnique()
                    .HasFilter("\"BusinessProcessId\" IS NULL");

                // A row tied to a process is unique per TextHash, Kind and BusinessProcessId. The
                // same text and kind can therefore exist once globally and once for each business
                // process.
                b.HasIndex("TextHash", "Kind", "BusinessProcessId")
                    .IsUnique()
                    .HasFilter("\"BusinessProcessId\" IS NOT NULL");

                b.ToTable("EntityEmbeddings", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.FragmentNodeMap", b =>
            {
                b.Property<Guid>("FragmentId")
                    .HasColumnType("uuid");

                b.Property<Guid>("NodeId")
                    .HasColumnType("uuid");

                b.Property<float>("Confidence")
                    .HasColumnType("real");

                b.Property<DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                // The composite key allows one row per fragment and node pair. Inserting the same
                // pair again violates the key instead of adding a duplicate row.
                b.HasKey("FragmentId", "NodeId");

                b.HasIndex("FragmentId");

                // NodeId is not the leading column of the composite key, so this separate index is
                // what serves lookups by node alone.
                b.HasIndex("NodeId");

                b.ToTable("FragmentNodeMap", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.InsightSuppressionRule", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("Action")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<string>("Category")
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // ExpiresAt is nullable, so a suppression rule can have no expiry time;
                // TimesApplied is a plain integer with no database default.
                b.Property<DateTime?>("ExpiresAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("FindingKey")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)");

                b.Property<int>("TimesApplied")
                    .HasColumnType("integer");

                b.Property<Guid>("OwnerUserId")
                    .HasColumnType("uuid");

                b.Property<string>("Reason")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("RelatedEntityId")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("Source")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                // Both composite indexes start with BusinessProcessId and neither is unique, so
                // several rules can target the same FindingKey in one process.
                b.HasIndex("BusinessProcessId", "FindingKey");

                b.HasIndex("BusinessProcessId", "Status");

                b.ToTable("InsightSuppressionRules", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.NotificationChannel", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<string>("ChannelType")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                // ConfigJson is required unbounded text, not jsonb, so the database does not check
                // that it is valid JSON.
                b.Property<string>("ConfigJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<Guid>("OwnerUserId")
                    .HasColumnType("uuid");

                b.HasKey("Id");

                b.HasIndex("BusinessProcessId");

                // A process can have many channels. The second index adds IsActive, so active
                // channels can be filtered within a process.
                b.HasIndex("BusinessProcessId", "IsActive");

                b.ToTable("NotificationChannels", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigActionRequest", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("ActionType")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("DiscoveryContextId")
                    .HasColumnType("uuid");

                b.Property<DateTime?>("ExecutedAt")
                    .HasColumnType("timestamp with time zone");

                // IdempotencyKey is optional and limited to 256 characters; its uniqueness is
                // limited to certain statuses by the filtered index below.
                b.Property<string>("IdempotencyKey")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("ParametersJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid>("ProcessMapId")
                    .HasColumnType("uuid");

                b.Property<string>("Reasoning")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid?>("RelatedInsightId")
                    .HasColumnType("uuid");

                b.Property<string>("ResultMessage")
                    .HasMaxLength(2048)
                    .HasColumnType("character varying(2048)");

                b.Property<string>("ReviewedBy")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("Tier")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.HasKey("Id");

                // Uniqueness of IdempotencyKey applies only to rows whose Status is 'Pending' or
                // 'Executed'. A request in any other status keeps its key without blocking a new
                // pending request with the same key. Rows with a NULL key never conflict.
                b.HasIndex("IdempotencyKey")
                    .IsUnique()
                    .HasFilter("\"Status\" IN ('Pending', 'Executed')");

                b.HasIndex("ActionType", "RelatedInsightId");

                // ProcessMapId and DiscoveryContextId are indexed together; only ProcessMapId is a
                // foreign key, and DiscoveryContextId is not checked against any table.
                b.HasIndex("ProcessMapId", "DiscoveryContextId");

                b.ToTable("PigActionRequests", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigActor", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("ActorType")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("ExternalId")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.HasKey("Id");

                // ExternalId is unique across all actors, not per process map, so two maps cannot
                // have different actors with the same external id.
                b.HasIndex("ExternalId")
                    .IsUnique();

                b.ToTable("PigActors", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigAnomaly", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("AffectedEntity")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Description")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTime>("DetectedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("ProcessMapId")
                    .HasColumnType("uuid");

                // Severity must fit in 16 characters and Type in 64; AffectedEntity and
                // Description are unbounded text.
                b.Property<string>("Severity")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<string>("Type")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.HasKey("Id");

                b.HasIndex("ProcessMapId");

                b.ToTable("PigAnomalies", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigBusinessRule", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("Expression")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<Guid>("ProcessStepId")
                    .HasColumnType("uuid");

                b.Property<string>("RuleType")
                    .IsRequired()
                    .HasColumnType("text");

                b.HasKey("Id");

                // ProcessStepId is the foreign key to the owning step; this index serves loading a
                // step's Rules collection.
                b.HasIndex("ProcessStepId");

                b.ToTable("PigBusinessRules", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigCase", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("CaseExternalId")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<DateTime?>("CompletedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("ProcessMapId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("ProcessVariantId")
                    .HasColumnType("uuid");

                b.Property<DateTime>("StartedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("text");

                b.HasKey("Id");

                // CaseExternalId is indexed but not unique, so the same external case id can
                // appear in several maps or several times in one map.
                b.HasIndex("CaseExternalId");

                b.HasIndex("ProcessMapId");

                b.HasIndex("ProcessVariantId");

                b.ToTable("PigCases", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigDirective", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("ActionConfigJson")
                    .HasColumnType("text");

                b.Property<string>("ActionType")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<string>("ConditionsJson")
                    .HasColumnType("text");

                // CreatedAt and UpdatedAt both default to now() and are generated on add only. EF
                // fills them on insert when left unset, but later updates keep the stored
                // UpdatedAt unless the code assigns a new value.
                b.Property<DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<string>("Description")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTime?>("LastTriggeredAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<Guid>("OwnerUserId")
                    .HasColumnType("uuid");

                b.Property<bool>("PromotionAttempted")
                    .HasColumnType("boolean");

                // ReactsToSignal is required and limited to 128 characters; no index covers it, so
                // a search for directives by signal uses the BusinessProcessId and Status index or
                // a scan.
                b.Property<string>("ReactsToSignal")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.Property<string>("SemanticPrompt")
                    .HasColumnType("text");

                b.Property<string>("Source")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("SourceConversationId")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("Tier")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                // TimesEvaluated and TimesTriggered have no database default, so EF writes
                // whatever the entity holds, 0 for a new directive unless it is set.
                b.Property<int>("TimesEvaluated")
                    .HasColumnType("integer");

                b.Property<int>("TimesTriggered")
                    .HasColumnType("integer");

                b.Property<DateTime>("UpdatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<Guid?>("UpdatedByUserId")
                    .HasColumnType("uuid");

                b.HasKey("Id");

                // Directives are looked up per business process and status; the index is not
                // unique.
                b.HasIndex("BusinessProcessId", "Status");

                b.ToTable("PigDirectives", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigDirectiveExecution", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("ActionResult")
                    .HasColumnType("text");

                b.Property<Guid>("DirectiveId")
                    .HasColumnType("uuid");

                b.Property<Guid>("DiscoveryContextId")
                    .HasColumnType("uuid");

                b.Property<DateTime>("EvaluatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Reasoning")
                    .HasColumnType("text");

                b.Property<bool>("Triggered")
                    .HasColumnType("boolean");

                b.HasKey("Id");

                b.HasIndex("DirectiveId");

                // Executions are indexed by directive and by evaluation time separately; each
                // execution row belongs to one directive, and rows cascade away with it.
                b.HasIndex("EvaluatedAt");

                b.ToTable("PigDirectiveExecutions", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigDriftReport", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                // CreatedAt defaults to now() on insert. The three drift scores are non-nullable
                // doubles, so each report stores all of them.
                b.Property<DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<string>("Details")
                    .HasColumnType("text");

                b.Property<double>("FrequencyDriftScore")
                    .HasColumnType("double precision");

                b.Property<bool>("IsBaseline")
                    .HasColumnType("boolean");

                b.Property<double>("PerformanceDriftScore")
                    .HasColumnType("double precision");

                b.Property<double>("StructuralDriftScore")
                    .HasColumnType("double precision");

                b.HasKey("Id");

                // The index has BusinessProcessId ascending and CreatedAt descending, so a
                // process's latest drift report is the first index entry for that process.
                b.HasIndex("BusinessProcessId", "CreatedAt")
                    .IsDescending(false, true);

                b.ToTable("PigDriftReports", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigInsight", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("Category")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<double?>("Confidence")
                    .HasColumnType("double precision");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Description")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid>("DiscoveryContextId")
                    .HasColumnType("uuid");

                b.Property<string>("EvidenceJson")
                    .HasColumnType("jsonb");

                b.Property<string>("FindingKey")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)");

                // IsDismissed defaults to false in the database. Because false is also the CLR
                // default, EF omits it from the INSERT when false and writes it only when it is
                // true.
                b.Property<bool>("IsDismissed")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("boolean")
                    .HasDefaultValue(false);

                b.Property<DateTime>("LastSeenAt")
                    .HasColumnType("timestamp with time zone");

                // OccurrenceCount defaults to 1 in the database. Because it is generated on add,
                // EF omits it from the INSERT whenever the CLR value is 0, so an insight saved
                // with 0 is stored as 1, while a value such as 3 is written as given.
                b.Property<int>("OccurrenceCount")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer")
                    .HasDefaultValue(1);

                b.Property<Guid>("ProcessMapId")
                    .HasColumnType("uuid");

                b.Property<string>("ProcessName")
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<string>("Recommendations")
                    .HasColumnType("text");

                b.Property<string>("RelatedEntityId")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("Severity")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                // A null Source is left out of the INSERT and stored as 'Pipeline'. The same rule
                // gives Status 'Active' and Surface 'Process' below when they are null.
                b.Property<string>("Source")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)")
                    .HasDefaultValue("Pipeline");

                // Status must fit in 16 characters. It leads two of the composite indexes below,
                // together with LastSeenAt and, in one of them, Surface.
                b.Property<string>("Status")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)")
                    .HasDefaultValue("Active");

                b.Property<Guid?>("SuppressedByRuleId")
                    .HasColumnType("uuid");

                b.Property<string>("Surface")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)")
                    .HasDefaultValue("Process");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.HasKey("Id");

                b.HasIndex("DiscoveryContextId");

                b.HasIndex("ProcessMapId");

                b.HasIndex("ProcessName");

                // Only one insight row may exist per FindingKey within a process map. A repeated
                // finding for the same map must therefore update the existing row; inserting
                // another row violates this index.
                b.HasIndex("ProcessMapId", "FindingKey")
                    .IsUnique();

                b.HasIndex("Severity", "LastSeenAt");

                b.HasIndex("Status", "LastSeenAt");

                // Surface, Status and LastSeenAt in that order let an index read the insights of
                // one surface and status ordered by LastSeenAt.
                b.HasIndex("Surface", "Status", "LastSeenAt");

                b.ToTable("PigInsights", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigInsightSnapshot", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<string>("Category")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<double?>("Confidence")
                    .HasColumnType("double precision");

                b.Property<string>("Description")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid>("DiscoveryContextId")
                    .HasColumnType("uuid");

                b.Property<string>("EvidenceJson")
                    .HasColumnType("jsonb");

                b.Property<string>("FindingKey")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)");

                // InsightId is nullable because the foreign key defined later uses SetNull: a
                // snapshot outlives the insight it was copied from.
                b.Property<Guid?>("InsightId")
                    .HasColumnType("uuid");

                // OccurrenceCountAtRun and StatusAtRun are plain columns with no defaults, copied
                // at snapshot time; only Surface has a database default here.
                b.Property<int>("OccurrenceCountAtRun")
                    .HasColumnType("integer");

                b.Property<Guid>("ProcessMapId")
                    .HasColumnType("uuid");

                b.Property<string>("Recommendations")
                    .HasColumnType("text");

                b.Property<string>("RelatedEntityId")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<DateTime>("RunAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Severity")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<string>("StatusAtRun")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<string>("Surface")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)")
                    .HasDefaultValue("Process");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.HasKey("Id");

                b.HasIndex("BusinessProcessId", "RunAt");

                // Snapshots are indexed per process by RunAt and per insight by RunAt, so the
                // history of either can be read in time order.
                b.HasIndex("InsightId", "RunAt");

                b.ToTable("PigInsightSnapshots", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigProcessMap", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Description")
                    .HasColumnType("text");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                // ParentVersionId links one map version to its predecessor through the
                // self-referencing key defined below.
                b.Property<Guid?>("ParentVersionId")
                    .HasColumnType("uuid");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("Version")
                    .HasColumnType("integer");

                b.HasKey("Id");

                // Name is indexed but not unique, so several maps, for example several versions,
                // can share a name.
                b.HasIndex("Name");

                b.HasIndex("ParentVersionId");

                b.ToTable("PigProcessMaps", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigProcessStep", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                // AvgDuration is a non-nullable interval, so every step stores a duration, zero if
                // none is known.
                b.Property<TimeSpan>("AvgDuration")
                    .HasColumnType("interval");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("LinkedMapNodeId")
                    .HasColumnType("uuid");

                b.Property<double?>("MatchConfidence")
                    .HasColumnType("double precision");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                // NextStepId chains steps through a self-referencing foreign key; StepOrder is a
                // separate integer order within a map.
                b.Property<Guid?>("NextStepId")
                    .HasColumnType("uuid");

                b.Property<Guid>("ProcessMapId")
                    .HasColumnType("uuid");

                b.Property<int>("StepOrder")
                    .HasColumnType("integer");

                b.HasKey("Id");

                b.HasIndex("NextStepId");

                // ProcessMapId and StepOrder are indexed together without uniqueness, so two steps
                // of one map can share a StepOrder value.
                b.HasIndex("ProcessMapId", "StepOrder");

                b.ToTable("PigProcessSteps", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigProcessVariant", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<TimeSpan>("AvgDuration")
                    .HasColumnType("interval");

                b.Property<int>("CaseCount")
                    .HasColumnType("integer");

                b.Property<string>("Fingerprint")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<bool>("IsGoldenPath")
                    .HasColumnType("boolean");

                b.Property<Guid>("ProcessMapId")
                    .HasColumnType("uuid");

                b.Property<string>("StepSequence")
                    .IsRequired()
                    .HasColumnType("text");

                b.HasKey("Id");

                // Fingerprint is unique within a process map, so each distinct variant appears
                // once per map; the same fingerprint can exist in other maps.
                b.HasIndex("ProcessMapId", "Fingerprint")
                    .IsUnique();

                b.ToTable("PigProcessVariants", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigSLADefinition", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("EscalationPolicy")
                    .HasColumnType("text");

                b.Property<TimeSpan>("MaxDuration")
                    .HasColumnType("interval");

                b.Property<Guid>("ProcessStepId")
                    .HasColumnType("uuid");

                b.Property<TimeSpan>("WarningThreshold")
                    .HasColumnType("interval");

                b.HasKey("Id");

                // The unique index on ProcessStepId makes the relationship one-to-one: a step has
                // at most one SLA definition.
                b.HasIndex("ProcessStepId")
                    .IsUnique();

                b.ToTable("PigSLADefinitions", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigSystemEntity", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("SystemType")
                    .IsRequired()
                    .HasColumnType("text");

                b.HasKey("Id");

                // Name is unique across all systems. The table name PigSystems differs from the
                // entity name, so raw SQL must use the table name.
                b.HasIndex("Name")
                    .IsUnique();

                b.ToTable("PigSystems", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.HybridRow", b =>
            {
                b.Property<string>("ContentMd")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("ContentPlain")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                // On this keyless shape, Embedding is a string typed as vector(1024), and Id and
                // DocumentId are bigint.
                b.Property<string>("Embedding")
                    .IsRequired()
                    .HasColumnType("vector(1024)");

                b.Property<NpgsqlTsVector>("Fts")
                    .IsRequired()
                    .HasColumnType("tsvector");

                b.Property<long>("Id")
                    .HasColumnType("bigint");

                b.Property<string>("Kind")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Lang")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Meta")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<float>("Rank")
                    .HasColumnType("real");

                b.PrimitiveCollection<string[]>("SectionPath")
                    .IsRequired()
                    .HasColumnType("text[]");

                // ToTable(null) and ToView(null) map HybridRow to no table and no view, so
                // migrations create nothing for it and it has no key. Its rows can only be read
                // from a query that returns matching columns.
                b.ToTable((string)null);

                b.ToView(null, (string)null);
            });

        modelBuilder.Entity("WelveLia.AI.Models.Memory.ClientContext", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("CommunicationDepth")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("CompanySize")
                    .HasColumnType("text");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // These three collections are required and stored as jsonb in the row, not in
                // child tables.
                b.PrimitiveCollection<string>("DataAvailable")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.PrimitiveCollection<string>("DataMissing")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.Property<int>("EngagementLevel")
                    .HasColumnType("integer");

                b.Property<string>("ErpSystems")
                    .HasColumnType("text");

                b.Property<string>("Function")
                    .HasColumnType("text");

                b.Property<string>("Industry")
                    .HasColumnType("text");

                b.PrimitiveCollection<string>("LicensedModules")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.Property<int>("ProcessMaturity")
                    .HasColumnType("integer");

                b.Property<string>("Role")
                    .HasColumnType("text");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UserId")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.HasKey("Id");

                // UserId is unique, so each user has at most one client context row.
                b.HasIndex("UserId")
                    .IsUnique();

                b.ToTable("ClientContext", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Memory.PersonalMemoryEntry", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("Category")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Content")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // EncryptedContent and Content are both required text columns; Metadata below is a
                // string-to-string dictionary stored as one jsonb object.
                b.Property<string>("EncryptedContent")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Dictionary<string, string>>("Metadata")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("UserId")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.HasKey("Id");

                // UserId is indexed but not unique: one user can have many memory entries.
                b.HasIndex("UserId");

                b.ToTable("PersonalMemory", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Narration.NarrationHeadline", b =>
            {
                b.Property<Guid>("SnapshotId")
                    .HasColumnType("uuid");

                b.Property<string>("MarkerId")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)");

                b.Property<DateTime>("GeneratedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<string>("Headline")
                    .IsRequired()
                    .HasMaxLength(1000)
                    .HasColumnType("character varying(1000)");

                b.Property<string>("MarkerKind")
                    .IsRequired()
                    .HasMaxLength(50)
                    .HasColumnType("character varying(50)");

                b.Property<long>("TimestampMs")
                    .HasColumnType("bigint");

                // The key is SnapshotId plus MarkerId, so each marker has one headline per
                // snapshot and writing the same pair again violates the key.
                b.HasKey("SnapshotId", "MarkerId");

                b.HasIndex("SnapshotId", "TimestampMs");

                // The snake_case table name dfg_narration_headlines differs from the naming style
                // of the other tables, so raw SQL must use it exactly.
                b.ToTable("dfg_narration_headlines", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Ocel.ObjectTypeDefinition", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("AttributeFiltersJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("AttributeSchemaJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<string>("Category")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<string>("IdExtractionJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTime?>("IntentMapGeneratedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("IntentMapId")
                    .HasColumnType("uuid");

                // IntentMapIsDraft defaults to false and is generated on add; as false is also the
                // CLR default, the stored value is false unless the code sets true.
                b.Property<bool>("IntentMapIsDraft")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("boolean")
                    .HasDefaultValue(false);

                b.Property<bool>("IsCaseIdentifier")
                    .HasColumnType("boolean");

                b.Property<bool>("IsInScope")
                    .HasColumnType("boolean");

                b.Property<int?>("MaxInstances")
                    .HasColumnType("integer");

                b.Property<Guid>("OwnerUserId")
                    .HasColumnType("uuid");

                b.Property<string>("SourceSystem")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("StateAttribute")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.Property<string>("TypeName")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.Property<DateTime>("UpdatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<Guid?>("UpdatedByUserId")
                    .HasColumnType("uuid");

                b.HasKey("Id");

                // This unique partial index covers only rows where IsCaseIdentifier is true, so
                // each business process can have at most one case-identifier object type and any
                // number of other types. The explicit name keeps it apart from the composite index
                // below, which also starts with BusinessProcessId.
                b.HasIndex("BusinessProcessId")
                    .IsUnique()
                    .HasDatabaseName("IX_ObjectTypeDefinitions_BusinessProcessId_CaseIdentifier")
                    .HasFilter("\"IsCaseIdentifier\"");

                // Type names are unique per business process and source system, so the same
                // TypeName can appear under two different SourceSystem values.
                b.HasIndex("BusinessProcessId", "SourceSystem", "TypeName")
                    .IsUnique();

                b.ToTable("ObjectTypeDefinitions", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Operator.OperatorConnection", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("BaseUrl")
                    .IsRequired()
                    .HasMaxLength(2048)
                    .HasColumnType("character varying(2048)");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // EncryptedPat is required unbounded text; BaseUrl may be up to 2048 characters.
                b.Property<string>("EncryptedPat")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("HealthStatus")
                    .HasColumnType("text");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<DateTime?>("LastHealthCheck")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.HasKey("Id");

                // Only IsActive is indexed, for selecting active connections; Name is not unique.
                b.HasIndex("IsActive");

                b.ToTable("OperatorConnections", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.TokenTracking.AiTokenBudget", b =>
            {
                // This Guid key defaults to gen_random_uuid() in the database, so EF lets
                // PostgreSQL generate it instead of generating it on the client.
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid")
                    .HasDefaultValueSql("gen_random_uuid()");

                b.Property<int>("AlertThresholdPercent")
                    .HasColumnType("integer");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<bool>("IsHardLimit")
                    .HasColumnType("boolean");

                // MonthlyLimitTokens is bigint, so limits above the int range fit. Scope is
                // required while ScopeId is optional, and no index enforces one budget per scope.
                b.Property<long>("MonthlyLimitTokens")
                    .HasColumnType("bigint");

                b.Property<string>("Scope")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("character varying(20)");

                b.Property<string>("ScopeId")
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.HasKey("Id");

                b.ToTable("AiTokenBudget", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.TokenTracking.AiTokenUsage", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid")
                    .HasDefaultValueSql("gen_random_uuid()");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<long>("ExecutionTimeMs")
                    .HasColumnType("bigint");

                b.Property<int>("InputTokens")
                    .HasColumnType("integer");

                b.Property<string>("ModelId")
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<string>("OperationType")
                    .IsRequired()
                    .HasMaxLength(50)
                    .HasColumnType("character varying(50)");

                b.Property<int>("OutputTokens")
                    .HasColumnType("integer");

                b.Property<string>("Provider")
                    .IsRequired()
                    .HasMaxLength(50)
                    .HasColumnType("character varying(50)");

                b.Property<string>("SessionId")
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                // InputTokens, OutputTokens and TotalTokens are independent integer columns; the
                // database does not check that the total equals the sum.
                b.Property<int>("TotalTokens")
                    .HasColumnType("integer");

                b.Property<string>("UserId")
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.HasKey("Id");

                // Both indexes store CreatedAt descending after an ascending first column, so the
                // latest usage per operation type or per user comes first.
                b.HasIndex("OperationType", "CreatedAt")
                    .IsDescending(false, true);

                b.HasIndex("UserId", "CreatedAt")
                    .IsDescending(false, true);

                b.ToTable("AiTokenUsage", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.ActivityMapping", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CanonicalActivityId")
                    .HasColumnType("uuid");

                b.Property<double>("Confidence")
                    .HasColumnType("double precision");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<bool>("IsManualOverride")
                    .HasColumnType("boolean");

                b.Property<string>("SourceActivityName")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<string>("SourceKind")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("SourceNodeId")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("CanonicalActivityId");

                // Each source activity name is unique per business process and source kind, so a
                // source activity maps to exactly one canonical activity. The index has an
                // explicit lower-case name.
                b.HasIndex("BusinessProcessId", "SourceKind", "SourceActivityName")
                    .IsUnique()
                    .HasDatabaseName("ix_activitymappings_businessprocess_source");

                b.ToTable("ActivityMappings", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.AgentRunAuditEntry", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("AgentSessionId")
                    .HasColumnType("uuid");

                b.Property<string>("EntryType")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("ModelId")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.Property<string>("PayloadJson")
                    .HasColumnType("jsonb");

                b.Property<string>("Provider")
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<int>("Sequence")
                    .HasColumnType("integer");

                b.Property<DateTime>("Timestamp")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("ToolName")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.HasKey("Id");

                // Sequence is unique within an agent session, so two audit entries cannot share a
                // position in one session's log.
                b.HasIndex("AgentSessionId", "Sequence")
                    .IsUnique();

                b.ToTable("AgentRunAuditEntries", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.AgentSessionRecord", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("ActorUserId")
                    .HasColumnType("uuid");

                b.Property<string>("AgentId")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<DateTime?>("CompletedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<double?>("ConfidenceScore")
                    .HasColumnType("double precision");

                // Depth and the Llm token counters are non-nullable integers with no database
                // default, so EF writes 0 unless the code sets them.
                b.Property<int>("Depth")
                    .HasColumnType("integer");

                b.Property<long?>("DurationMs")
                    .HasColumnType("bigint");

                b.Property<string>("EntryPoint")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("Error")
                    .HasColumnType("text");

                b.Property<string>("FinalText")
                    .HasColumnType("text");

                b.Property<string>("IdempotencyToken")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.Property<string>("InstructionsHash")
                    .HasColumnType("text");

                b.Property<int>("IterationsCount")
                    .HasColumnType("integer");

                b.Property<int>("LlmCacheReadTokens")
                    .HasColumnType("integer");

                b.Property<int>("LlmCacheWriteTokens")
                    .HasColumnType("integer");

                b.Property<int>("LlmInputTokens")
                    .HasColumnType("integer");

                b.Property<int>("LlmOutputTokens")
                    .HasColumnType("integer");

                b.Property<string>("ModelId")
                    .HasColumnType("text");

                b.Property<string>("ModelProvider")
                    .HasColumnType("text");

                b.Property<string>("ModelVersion")
                    .HasColumnType("text");

                b.Property<Guid?>("ParentSessionId")
                    .HasColumnType("uuid");

                b.Property<string>("SessionJson")
                    .HasColumnType("jsonb");

                b.Property<DateTime>("StartedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<int>("ToolCallsCount")
                    .HasColumnType("integer");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("AgentId");

                // This partial index holds only sessions that have a parent, so top-level sessions
                // take no space in it.
                b.HasIndex("ParentSessionId")
                    .HasFilter("\"ParentSessionId\" IS NOT NULL");

                b.HasIndex("BusinessProcessId", "StartedAt")
                    .IsDescending(false, true);

                // The idempotency token is unique per agent and business process among rows that
                // have a token. Sessions without a token are never deduplicated.
                b.HasIndex("AgentId", "BusinessProcessId", "IdempotencyToken")
                    .IsUnique()
                    .HasFilter("\"IdempotencyToken\" IS NOT NULL");

                b.ToTable("AgentSessions", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.BiExport", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("AttributeOrderJson")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<DateTime?>("CompletedAt")
                    .HasColumnType("timestamp with time zone");

                // ConcurrencyVersion is a concurrency token. EF adds its original value to the
                // WHERE clause of each UPDATE and DELETE and throws DbUpdateConcurrencyException
                // when no row matches. Nothing here generates a new value, so the code must change
                // it on each update for conflicts to be detected.
                b.Property<long>("ConcurrencyVersion")
                    .IsConcurrencyToken()
                    .HasColumnType("bigint")
                    .HasColumnName("ConcurrencyVersion");

                b.Property<long?>("DurationMs")
                    .HasColumnType("bigint");

                b.Property<int?>("ErrorCode")
                    .HasColumnType("integer");

                b.Property<long>("Number")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                // Number is a GENERATED BY DEFAULT AS IDENTITY column even though it is not the
                // key. The database assigns the next sequence value when EF omits it, and the
                // unique index below keeps numbers distinct even when a value is supplied.
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Number"));

                b.Property<DateTime?>("PublishedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int?>("PublishedSchemaVersion")
                    .HasColumnType("integer");

                b.Property<string>("PublishedSourceFingerprint")
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<DateTime>("QueuedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("RequestedByUserId")
                    .HasColumnType("uuid");

                b.Property<long?>("RowsCount")
                    .HasColumnType("bigint");

                b.Property<DateTime?>("StartedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("Status")
                    .HasColumnType("integer");

                b.HasKey("Id");

                // BusinessProcessId is unique, matching the one-to-one relationship defined later:
                // each business process has at most one BI export row.
                b.HasIndex("BusinessProcessId")
                    .IsUnique();

                b.HasIndex("Number")
                    .IsUnique();

                b.ToTable("BiExports", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.BusinessProcess", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("DefaultWindowDays")
                    .HasColumnType("integer");

                b.Property<string>("Description")
                    .HasMaxLength(1024)
                    .HasColumnType("character varying(1024)");

                b.Property<Guid?>("IntentMapId")
                    .HasColumnType("uuid");

                b.Property<string>("MapVersionPolicy")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                // Observability defaults to 'Reactive'. EF leaves a null value out of the INSERT,
                // so a process created without a mode is stored as 'Reactive'.
                b.Property<string>("Observability")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)")
                    .HasDefaultValue("Reactive");

                b.Property<string>("ObservabilityReason")
                    .HasMaxLength(1024)
                    .HasColumnType("character varying(1024)");

                b.Property<DateTime?>("ObservabilityResumeAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("OwnerUserId")
                    .HasColumnType("uuid");

                b.Property<string>("PreviousObservability")
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<DateTime?>("ReferencePeriodFromUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("ReferencePeriodName")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<DateTime?>("ReferencePeriodSetAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("ReferencePeriodSetByUserId")
                    .HasColumnType("uuid");

                b.Property<DateTime?>("ReferencePeriodToUtc")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                // Both partial indexes exclude rows where the column is NULL, so only processes
                // with an intent map, or with a scheduled resume time, are indexed.
                b.HasIndex("IntentMapId")
                    .HasFilter("\"IntentMapId\" IS NOT NULL");

                b.HasIndex("Observability");

                b.HasIndex("ObservabilityResumeAt")
                    .HasFilter("\"ObservabilityResumeAt\" IS NOT NULL");

                b.HasIndex("OwnerUserId");

                b.ToTable("BusinessProcesses", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.BusinessProcessEventType", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("AttributeFiltersJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("EventType")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<bool>("IsCaseInitiator")
                    .HasColumnType("boolean");

                b.HasKey("Id");

                b.HasIndex("EventType");

                // EventType is unique per business process; its separate index serves lookups of a
                // type across processes.
                b.HasIndex("BusinessProcessId", "EventType")
                    .IsUnique();

                b.ToTable("BusinessProcessEventTypes", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.BusinessProcessKpiTarget", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("Activity")
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Kind")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("ObjectType")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                // TargetValue is a required double; Activity, ToActivity and ObjectType are
                // optional, so a target can be stored without any of them.
                b.Property<double>("TargetValue")
                    .HasColumnType("double precision");

                b.Property<string>("ToActivity")
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("BusinessProcessId");

                b.ToTable("BusinessProcessKpiTargets", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.BusinessProcessObservabilityLog", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("ActorUserId")
                    .HasColumnType("uuid");

                b.Property<DateTime?>("AutoResumeAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<DateTime>("ChangedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("FromMode")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("Reason")
                    .HasMaxLength(1024)
                    .HasColumnType("character varying(1024)");

                b.Property<string>("Source")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("ToMode")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.HasKey("Id");

                // Log rows are indexed per process with ChangedAt descending, so the latest mode
                // change comes first.
                b.HasIndex("BusinessProcessId", "ChangedAt")
                    .IsDescending(false, true);

                b.ToTable("BusinessProcessObservabilityLogs", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.CanonicalActivity", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<string>("CanonicalName")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("HierarchyPathJson")
                    .HasColumnType("text");

                b.HasKey("Id");

                // CanonicalName is unique per business process, under an explicit lower-case index
                // name.
                b.HasIndex("BusinessProcessId", "CanonicalName")
                    .IsUnique()
                    .HasDatabaseName("ix_canonicalactivities_businessprocess_name");

                b.ToTable("CanonicalActivities", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.ChatAttachment", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                // As with the other ConcurrencyVersion columns, this token makes EF check the
                // stored value on each update and delete, and the code must change it on each
                // update.
                b.Property<long>("ConcurrencyVersion")
                    .IsConcurrencyToken()
                    .HasColumnType("bigint")
                    .HasColumnName("ConcurrencyVersion");

                b.Property<Guid?>("ConsumedByJobId")
                    .HasColumnType("uuid");

                b.Property<string>("ContentType")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.Property<DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<DateTime>("ExpiresAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("FileName")
                    .IsRequired()
                    .HasMaxLength(255)
                    .HasColumnType("character varying(255)");

                b.Property<Guid>("OwnerUserId")
                    .HasColumnType("uuid");

                b.Property<string>("PreviewJson")
                    .HasColumnType("jsonb");

                b.Property<int>("RowCountEstimate")
                    .HasColumnType("integer");

                b.Property<Guid>("SessionId")
                    .HasColumnType("uuid");

                b.Property<long>("SizeBytes")
                    .HasColumnType("bigint");

                b.Property<string>("SniffedColumnsJson")
                    .HasColumnType("jsonb");

                // SniffedKind defaults to 'unknown', which the database writes whenever EF leaves
                // a null value out of the INSERT.
                b.Property<string>("SniffedKind")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)")
                    .HasDefaultValue("unknown");

                b.Property<int>("Status")
                    .HasColumnType("integer");

                b.Property<string>("StoragePath")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<DateTime>("UpdatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<Guid?>("UpdatedByUserId")
                    .HasColumnType("uuid");

                b.HasKey("Id");

                b.HasIndex("ConsumedByJobId");

                // The index covers SessionId, Status and ExpiresAt in that order, so one session's
                // attachments in a given status can be filtered by expiry.
                b.HasIndex("SessionId", "Status", "ExpiresAt")
                    .HasDatabaseName("IX_ChatAttachments_Session_Status_ExpiresAt");

                b.ToTable("ChatAttachments", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.ComparisonContext", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("ConversationId")
                    .HasColumnType("uuid");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("ResolutionLevel")
                    .HasColumnType("integer");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("BusinessProcessId");

                b.ToTable("ComparisonContexts", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.ComparisonRule", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("BaselineMode")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<string>("ConditionsJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid?>("ConversationId")
                    .HasColumnType("uuid");

                // CooldownHours is a non-nullable integer; WindowDays and ScheduleInterval are
                // optional.
                b.Property<int>("CooldownHours")
                    .HasColumnType("integer");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Description")
                    .HasColumnType("text");

                b.Property<DateTime?>("LastAlertAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("LastCandidateSnapshotId")
                    .HasColumnType("uuid");

                b.Property<string>("LastEvalError")
                    .HasColumnType("text");

                b.Property<bool>("LastEvalTriggered")
                    .HasColumnType("boolean");

                b.Property<DateTime?>("LastEvaluatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<Guid?>("NotificationChannelId")
                    .HasColumnType("uuid");

                b.Property<string>("Notify")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<Guid>("OwnerUserId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("PinnedBaselineSnapshotId")
                    .HasColumnType("uuid");

                b.Property<string>("ScheduleInterval")
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("Severity")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("Source")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<int>("TimesEvaluated")
                    .HasColumnType("integer");

                b.Property<int>("TimesTriggered")
                    .HasColumnType("integer");

                b.Property<string>("Trigger")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int?>("WindowDays")
                    .HasColumnType("integer");

                b.HasKey("Id");

                // Rules are indexed by process, status and trigger together; the index is not
                // unique.
                b.HasIndex("BusinessProcessId", "Status", "Trigger");

                b.ToTable("ComparisonRules", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.ComparisonRuleAlert", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<bool>("Acknowledged")
                    .HasColumnType("boolean");

                b.Property<Guid>("BaselineSnapshotId")
                    .HasColumnType("uuid");

                b.Property<string>("Body")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<Guid>("CandidateSnapshotId")
                    .HasColumnType("uuid");

                b.Property<Guid>("ComparisonRuleId")
                    .HasColumnType("uuid");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // DeliveryStatusJson, DiffSummaryJson and MatchedConditionsJson are required text,
                // not jsonb, so they are not checked as JSON.
                b.Property<string>("DeliveryStatusJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("DiffSummaryJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("MatchedConditionsJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Severity")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<DateTime>("TriggeredAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                // Alerts are indexed by rule and TriggeredAt, so one rule's alerts can be read in
                // time order.
                b.HasIndex("ComparisonRuleId", "TriggeredAt");

                b.ToTable("ComparisonRuleAlerts", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.ComparisonSnapshot", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTime>("AddedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("ComparisonContextId")
                    .HasColumnType("uuid");

                b.Property<int>("Position")
                    .HasColumnType("integer");

                b.Property<Guid>("ProcessSnapshotId")
                    .HasColumnType("uuid");

                b.HasKey("Id");

                b.HasIndex("ProcessSnapshotId");

                // A process snapshot can be added to a comparison context only once; the index has
                // an explicit name, and its second column also has its own index above.
                b.HasIndex("ComparisonContextId", "ProcessSnapshotId")
                    .IsUnique()
                    .HasDatabaseName("ix_comparisonsnapshots_context_snapshot");

                b.ToTable("ComparisonSnapshots", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.ConformanceCheckResult", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<double>("AlignmentCoverage")
                    .HasColumnType("double precision");

                b.Property<Guid>("BpmnSnapshotId")
                    .HasColumnType("uuid");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<int>("CappedVariantCount")
                    .HasColumnType("integer");

                b.Property<int?>("CompleteCaseCount")
                    .HasColumnType("integer");

                b.Property<double?>("CompleteFitness")
                    .HasColumnType("double precision");

                b.Property<DateTime>("ComputedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("DeviationCount")
                    .HasColumnType("integer");

                b.Property<string>("DeviationsJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("DiagnosticsJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<double>("Fitness")
                    .HasColumnType("double precision");

                b.Property<int?>("IncompleteCaseCount")
                    .HasColumnType("integer");

                b.Property<Guid>("LogSnapshotId")
                    .HasColumnType("uuid");

                b.Property<double>("Precision")
                    .HasColumnType("double precision");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)");

                b.Property<int>("VariantCount")
                    .HasColumnType("integer");

                b.HasKey("Id");

                // The pair BpmnSnapshotId and LogSnapshotId is unique, so one model and log
                // pairing has a single stored result; checking it again must update that row.
                b.HasIndex("BpmnSnapshotId", "LogSnapshotId")
                    .IsUnique();

                b.HasIndex("BusinessProcessId", "Status");

                b.ToTable("ConformanceCheckResults", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.EmployeeExternalIdentity", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("AvatarUrl")
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                b.Property<long>("ConcurrencyVersion")
                    .IsConcurrencyToken()
                    .HasColumnType("bigint")
                    .HasColumnName("ConcurrencyVersion");

                b.Property<float>("Confidence")
                    .HasColumnType("real");

                // DateTimeOffset values in timestamp with time zone columns are written by Npgsql
                // only with a zero offset, so confirmation, proposal and rejection times must be
                // given in UTC.
                b.Property<DateTimeOffset?>("ConfirmedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("ConfirmedByUserId")
                    .HasColumnType("uuid");

                b.Property<DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<string>("DisplayName")
                    .HasMaxLength(200)
                    .HasColumnType("character varying(200)");

                b.Property<string>("Email")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("EmployeeRowId")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<string>("ExternalId")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("Method")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<DateTimeOffset>("ProposedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("ProposedByUserId")
                    .HasColumnType("uuid");

                b.Property<string>("RejectReason")
                    .HasMaxLength(1000)
                    .HasColumnType("character varying(1000)");

                b.Property<DateTimeOffset?>("RejectedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("RejectedByUserId")
                    .HasColumnType("uuid");

                b.Property<string>("SourceSystem")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<int>("Status")
                    .HasColumnType("integer");

                b.HasKey("Id");

                b.HasIndex("EmployeeRowId");

                b.HasIndex("Status");

                // SourceSystem and ExternalId are unique only among rows whose Status is 1, 2 or
                // 4. Rows in any other status are outside the index and can repeat the pair.
                b.HasIndex("SourceSystem", "ExternalId")
                    .IsUnique()
                    .HasFilter("\"Status\" IN (1, 2, 4)");

                b.ToTable("EmployeeExternalIdentities", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.EvvivioUserEmployeeLink", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("AssignReason")
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                // ConcurrencyVersion guards updates of this link the same way as on BiExport.
                b.Property<long>("ConcurrencyVersion")
                    .IsConcurrencyToken()
                    .HasColumnType("bigint")
                    .HasColumnName("ConcurrencyVersion");

                b.Property<float>("Confidence")
                    .HasColumnType("real");

                b.Property<DateTimeOffset?>("ConfirmedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("ConfirmedByUserId")
                    .HasColumnType("uuid");

                b.Property<DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<string>("EmployeeRowId")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<string>("EvidenceHash")
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<string>("Method")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<DateTimeOffset>("ProposedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("ProposedByUserId")
                    .HasColumnType("uuid");

                b.Property<string>("RejectReason")
                    .HasMaxLength(1000)
                    .HasColumnType("character varying(1000)");

                b.Property<DateTimeOffset?>("RejectedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("RejectedByUserId")
                    .HasColumnType("uuid");

                b.Property<int>("Source")
                    .HasColumnType("integer");

                b.Property<int>("Status")
                    .HasColumnType("integer");

                b.Property<Guid>("UserId")
                    .HasColumnType("uuid");

                b.HasKey("Id");

                // Among rows whose Status is 1, 2 or 4, each EmployeeRowId appears once, and by
                // the index below each UserId appears once. In those states a link is one-to-one;
                // rows in other statuses are excluded and can repeat either value.
                b.HasIndex("EmployeeRowId")
                    .IsUnique()
                    .HasFilter("\"Status\" IN (1, 2, 4)");

                b.HasIndex("Status");

                b.HasIndex("UserId")
                    .IsUnique()
                    .HasFilter("\"Status\" IN (1, 2, 4)");

                b.ToTable("EvvivioUserEmployeeLinks", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.IngestionEvent", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                // Id is GENERATED ALWAYS, so PostgreSQL rejects an explicit Id in an ordinary
                // INSERT and every event takes the next sequence value. This is the only key that
                // overrides the identity-by-default rule set at the top.
                NpgsqlPropertyBuilderExtensions.UseIdentityAlwaysColumn(b.Property<long>("Id"));

                b.Property<string>("Activity")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("AttributesJson")
                    .HasColumnType("text");

                b.Property<int>("BatchSeq")
                    .HasColumnType("integer");

                b.Property<string>("CaseId")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTime?>("EndTimestamp")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid>("JobId")
                    .HasColumnType("uuid");

                b.Property<string>("Resource")
                    .HasColumnType("text");

                b.Property<DateTime>("Timestamp")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("JobId");

                // Neither index is unique, so several events can share one JobId and BatchSeq.
                b.HasIndex("JobId", "BatchSeq");

                b.ToTable("IngestionEvents", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.IngestionJob", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("ActivitiesJson")
                    .HasColumnType("text");

                b.Property<int>("BatchesReceived")
                    .HasColumnType("integer");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<long>("BytesRead")
                    .HasColumnType("bigint");

                b.Property<long?>("BytesTotal")
                    .HasColumnType("bigint");

                b.Property<int?>("CasesCount")
                    .HasColumnType("integer");

                b.Property<DateTime?>("CompletedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("ContentHash")
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("Description")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<Guid?>("DiscoveryContextId")
                    .HasColumnType("uuid");

                // EncryptedSecret and ExpiresAt are required, so each job is created with both.
                b.Property<string>("EncryptedSecret")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("Error")
                    .HasColumnType("text");

                b.Property<int>("EventsReceived")
                    .HasColumnType("integer");

                b.Property<long>("EventsWritten")
                    .HasColumnType("bigint");

                b.Property<DateTime>("ExpiresAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("FieldMappingJson")
                    .HasColumnType("text");

                b.Property<int>("LastBatchSeq")
                    .HasColumnType("integer");

                b.Property<string>("MappingId")
                    .HasColumnType("text");

                b.Property<string>("OcelConfigFingerprint")
                    .HasColumnType("text");

                b.Property<Guid?>("OperatorConnectionId")
                    .HasColumnType("uuid");

                b.Property<string>("ProcessName")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTime?>("ProgressUpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("RequestJson")
                    .HasColumnType("jsonb");

                b.Property<long>("RowsParsed")
                    .HasColumnType("bigint");

                b.Property<long?>("RowsTotalEstimate")
                    .HasColumnType("bigint");

                b.Property<int>("SkippedRows")
                    .HasColumnType("integer");

                // Source and Stage default to 0 in the database. Because 0 is also the CLR
                // default, EF omits them from the INSERT when they are 0 and the database writes
                // the same 0.
                b.Property<int>("Source")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer")
                    .HasDefaultValue(0);

                b.Property<string>("SourceSystemTag")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("SpoolId")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.Property<int>("Stage")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("integer")
                    .HasDefaultValue(0);

                b.Property<DateTime?>("StartedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<int>("Status")
                    .HasColumnType("integer");

                b.Property<Guid?>("UploadedByUserId")
                    .HasColumnType("uuid");

                b.Property<string>("UploadedFileName")
                    .HasMaxLength(255)
                    .HasColumnType("character varying(255)");

                b.Property<string>("WarningsJson")
                    .HasColumnType("jsonb");

                b.HasKey("Id");

                b.HasIndex("OperatorConnectionId");

                b.HasIndex("Status");

                // This partial, non-unique index holds only jobs with a ContentHash. The same
                // content can be ingested more than once for a process, but it can be found
                // quickly by hash.
                b.HasIndex("BusinessProcessId", "ContentHash")
                    .HasDatabaseName("IX_IngestionJobs_BusinessProcessId_ContentHash")
                    .HasFilter("\"ContentHash\" IS NOT NULL");

                b.HasIndex("BusinessProcessId", "Source", "CreatedAt")
                    .HasDatabaseName("IX_IngestionJobs_BusinessProcessId_Source_CreatedAt");

                // Both named composite indexes end in CreatedAt; one starts with BusinessProcessId
                // and Source, the other with Status and Source.
                b.HasIndex("Status", "Source", "CreatedAt")
                    .HasDatabaseName("IX_IngestionJobs_Status_Source_CreatedAt");

                b.ToTable("IngestionJobs", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.ProcessRecommendation", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTime?>("AcceptedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("AcceptedByUserId")
                    .HasColumnType("uuid");

                b.Property<string>("AffectedCasesJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("BaselineMetricName")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)");

                b.Property<Guid?>("BaselineRunId")
                    .HasColumnType("uuid");

                b.Property<string>("BaselineSnapshotJson")
                    .HasColumnType("text");

                b.Property<double?>("BaselineValue")
                    .HasColumnType("double precision");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<double?>("CausalAttributableDelta")
                    .HasColumnType("double precision");

                b.Property<double?>("ControlTrendDelta")
                    .HasColumnType("double precision");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("EffectConfidence")
                    .HasColumnType("text");

                b.Property<double?>("EffectDelta")
                    .HasColumnType("double precision");

                b.Property<string>("EffectVerdict")
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<double>("ExpectedBenefitHours")
                    .HasColumnType("double precision");

                b.Property<DateTime?>("MeasuredAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("MeasuredRunId")
                    .HasColumnType("uuid");

                b.Property<double?>("OutcomeValue")
                    .HasColumnType("double precision");

                b.Property<Guid?>("ProposedRunId")
                    .HasColumnType("uuid");

                b.Property<string>("Rationale")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("RecommendationKey")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("TargetActivity")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)");

                b.Property<string>("Type")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<DateTime>("UpdatedAt")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                // RecommendationKey is indexed per business process but not unique, so the same
                // key can be stored more than once for one process.
                b.HasIndex("BusinessProcessId", "RecommendationKey");

                b.ToTable("ProcessRecommendations", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.ProcessSnapshot", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("BpmnAnchorsJson")
                    .HasColumnType("text");

                b.Property<Guid>("BusinessProcessId")
                    .HasColumnType("uuid");

                b.Property<string>("ConversionDiagnosticsJson")
                    .HasColumnType("text");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                // DfgJson and MetricsJson are required text; the other JSON columns are optional.
                b.Property<string>("DfgJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("HierarchyManifestJson")
                    .HasColumnType("text");

                b.Property<bool>("IsTruncated")
                    .HasColumnType("boolean");

                b.Property<string>("Label")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<string>("MetricsJson")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("PetriNetJson")
                    .HasColumnType("text");

                b.Property<Guid?>("RootMapId")
                    .HasColumnType("uuid");

                b.Property<Guid?>("RunId")
                    .HasColumnType("uuid");

                b.Property<string>("SourceKind")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<string>("VariantsJson")
                    .HasColumnType("text");

                b.Property<DateTime?>("WindowFrom")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime?>("WindowTo")
                    .HasColumnType("timestamp with time zone");

                b.HasKey("Id");

                b.HasIndex("BusinessProcessId");

                // The named index orders BusinessProcessId, SourceKind, WindowFrom and WindowTo,
                // so snapshots for a process, kind and time window can be found without a scan.
                b.HasIndex("BusinessProcessId", "SourceKind", "WindowFrom", "WindowTo")
                    .HasDatabaseName("ix_processsnapshots_businessprocess_window");

                b.ToTable("ProcessSnapshots", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.UnmappedResource", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp with time zone")
                    .HasDefaultValueSql("now()");

                b.Property<DateTimeOffset>("FirstSeenAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTimeOffset>("LastSeenAt")
                    .HasColumnType("timestamp with time zone");

                // Occurrences is bigint; each raw resource is unique per source system and context
                // key through the index below.
                b.Property<long>("Occurrences")
                    .HasColumnType("bigint");

                b.Property<string>("RawResource")
                    .IsRequired()
                    .HasMaxLength(500)
                    .HasColumnType("character varying(500)");

                b.Property<DateTimeOffset?>("ResolvedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("SourceContextKey")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("character varying(100)");

                b.Property<string>("SourceSystem")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<float?>("SuggestedConfidence")
                    .HasColumnType("real");

                b.Property<string>("SuggestedEmployeeRowId")
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)");

                b.Property<string>("SuggestedMethod")
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.HasKey("Id");

                b.HasIndex("ResolvedAt");

                // The triple SourceSystem, SourceContextKey and RawResource is unique, so a
                // resource seen again must update its existing row.
                b.HasIndex("SourceSystem", "SourceContextKey", "RawResource")
                    .IsUnique();

                b.ToTable("UnmappedResources", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.WatchedTask", b =>
            {
                b.Property<Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("uuid");

                b.Property<string>("ClaimedBy")
                    .HasColumnType("text");

                // ClaimedBy and ClaimedUntil are optional; they are plain columns with no index or
                // check.
                b.Property<DateTime?>("ClaimedUntil")
                    .HasColumnType("timestamp with time zone");

                b.Property<DateTime?>("CompletedAt")
                    .HasColumnType("timestamp with time zone");

                // ConcurrencyVersion makes EF compare the stored value on each update of a watched
                // task, and the code must change it on each update for conflicts to be detected.
                b.Property<long>("ConcurrencyVersion")
                    .IsConcurrencyToken()
                    .HasColumnType("bigint")
                    .HasColumnName("ConcurrencyVersion");

                b.Property<Guid>("ConversationId")
                    .HasColumnType("uuid");

                b.Property<DateTime>("CreatedAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<Guid?>("DiscoveryContextId")
                    .HasColumnType("uuid");

                b.Property<string>("ExternalTaskId")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<DateTime>("NextCheckAt")
                    .HasColumnType("timestamp with time zone");

                b.Property<string>("PageId")
                    .HasColumnType("text");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("TaskType")
                    .IsRequired()
                    .HasColumnType("text");

                b.Property<string>("UserId")
                    .IsRequired()
                    .HasColumnType("text");

                b.HasKey("Id");

                b.HasIndex("ConversationId");

                // This partial index holds only rows whose Status is exactly 'active', ordered by
                // NextCheckAt; rows in other statuses, or with other casing, are left out.
                b.HasIndex("NextCheckAt")
                    .HasDatabaseName("ix_watchedtasks_active_nextcheck")
                    .HasFilter("\"Status\" = 'active'");

                // Among 'active' rows, each TaskType and ExternalTaskId pair is unique. The same
                // external task can be watched again once the earlier row has left the 'active'
                // status.
                b.HasIndex("TaskType", "ExternalTaskId")
                    .IsUnique()
                    .HasDatabaseName("ix_watchedtasks_type_externalid")
                    .HasFilter("\"Status\" = 'active'");

                b.ToTable("WatchedTasks", "ai");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Discovery.DiscoveryPipelineRun", b =>
            {
                // This block returns to an entity declared above to add its foreign key. The key
                // is required and uses RESTRICT, so a business process that still has pipeline
                // runs cannot be deleted until those runs are removed.
                b.HasOne("WelveLia.AI.Persistence.Entities.BusinessProcess", "BusinessProcess")
                    .WithMany()
                    .HasForeignKey("BusinessProcessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.Navigation("BusinessProcess");
            });

        modelBuilder.Entity("WelveLia.AI.Models.EntityEmbedding", b =>
            {
                // The key is optional, matching the nullable column. Embeddings tied to a process
                // are deleted with that process, while rows with a NULL BusinessProcessId are not
                // affected.
                b.HasOne("WelveLia.AI.Persistence.Entities.BusinessProcess", "BusinessProcess")
                    .WithMany()
                    .HasForeignKey("BusinessProcessId")
                    .OnDelete(DeleteBehavior.Cascade);

                b.Navigation("BusinessProcess");
            });

        modelBuilder.Entity("WelveLia.AI.Models.FragmentNodeMap", b =>
            {
                // Deleting a DocFragment deletes its node mappings in the database, so
                // VectorStoreService's deletes by document id and by file path also clear the
                // mappings of the fragments they remove.
                b.HasOne("WelveLia.AI.Models.DocFragment", "Fragment")
                    .WithMany()
                    .HasForeignKey("FragmentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Fragment");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.InsightSuppressionRule", b =>
            {
                // RESTRICT on the business process: the process cannot be deleted while a
                // suppression rule still references it.
                b.HasOne("WelveLia.AI.Persistence.Entities.BusinessProcess", "BusinessProcess")
                    .WithMany()
                    .HasForeignKey("BusinessProcessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.Navigation("BusinessProcess");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.NotificationChannel", b =>
            {
                // RESTRICT applies here too, so notification channels must be removed before their
                // business process.
                b.HasOne("WelveLia.AI.Persistence.Entities.BusinessProcess", "BusinessProcess")
                    .WithMany()
                    .HasForeignKey("BusinessProcessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.Navigation("BusinessProcess");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigActionRequest", b =>
            {
                // Deleting a process map deletes its action requests.
                b.HasOne("WelveLia.AI.Models.Graph.PigProcessMap", "ProcessMap")
                    .WithMany()
                    .HasForeignKey("ProcessMapId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("ProcessMap");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigAnomaly", b =>
            {
                // Anomalies are deleted together with their process map.
                b.HasOne("WelveLia.AI.Models.Graph.PigProcessMap", "ProcessMap")
                    .WithMany()
                    .HasForeignKey("ProcessMapId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("ProcessMap");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigBusinessRule", b =>
            {
                // WithMany("Rules") pairs this key with the step's Rules collection, and deleting
                // a step deletes its rules.
                b.HasOne("WelveLia.AI.Models.Graph.PigProcessStep", "ProcessStep")
                    .WithMany("Rules")
                    .HasForeignKey("ProcessStepId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("ProcessStep");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigCase", b =>
            {
                // Anomalies, insights, steps and variants cascade from the map, but cases use
                // RESTRICT. Deleting a map therefore fails while any case references it, even
                // though its other dependents would cascade.
                b.HasOne("WelveLia.AI.Models.Graph.PigProcessMap", "ProcessMap")
                    .WithMany()
                    .HasForeignKey("ProcessMapId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Deleting a variant keeps its cases and sets their ProcessVariantId to NULL.
                b.HasOne("WelveLia.AI.Models.Graph.PigProcessVariant", "ProcessVariant")
                    .WithMany()
                    .HasForeignKey("ProcessVariantId")
                    .OnDelete(DeleteBehavior.SetNull);

                b.Navigation("ProcessMap");

                b.Navigation("ProcessVariant");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigDirective", b =>
            {
                // Directives block deletion of their business process.
                b.HasOne("WelveLia.AI.Persistence.Entities.BusinessProcess", "BusinessProcess")
                    .WithMany()
                    .HasForeignKey("BusinessProcessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.Navigation("BusinessProcess");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigDirectiveExecution", b =>
            {
                // Deleting a directive deletes its execution history.
                b.HasOne("WelveLia.AI.Models.Graph.PigDirective", "Directive")
                    .WithMany()
                    .HasForeignKey("DirectiveId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Directive");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigDriftReport", b =>
            {
                b.HasOne("WelveLia.AI.Persistence.Entities.BusinessProcess", "BusinessProcess")
                    .WithMany()
                    .HasForeignKey("BusinessProcessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.Navigation("BusinessProcess");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigInsight", b =>
            {
                // Insights are deleted with their process map, and their snapshots then lose
                // InsightId through the SetNull key below.
                b.HasOne("WelveLia.AI.Models.Graph.PigProcessMap", "ProcessMap")
                    .WithMany()
                    .HasForeignKey("ProcessMapId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("ProcessMap");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigInsightSnapshot", b =>
            {
                // Deleting an insight keeps its snapshots and sets their InsightId to NULL, so the
                // history survives.
                b.HasOne("WelveLia.AI.Models.Graph.PigInsight", "Insight")
                    .WithMany()
                    .HasForeignKey("InsightId")
                    .OnDelete(DeleteBehavior.SetNull);

                b.Navigation("Insight");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigProcessMap", b =>
            {
                // The map references its own earlier version. Deleting a parent version turns its
                // children into root versions instead of deleting them.
                b.HasOne("WelveLia.AI.Models.Graph.PigProcessMap", "ParentVersion")
                    .WithMany()
                    .HasForeignKey("ParentVersionId")
                    .OnDelete(DeleteBehavior.SetNull);

                b.Navigation("ParentVersion");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigProcessStep", b =>
            {
                // The step references its successor. Deleting a successor sets NextStepId to NULL
                // on the step before it, which breaks the chain at that point.
                b.HasOne("WelveLia.AI.Models.Graph.PigProcessStep", "NextStep")
                    .WithMany()
                    .HasForeignKey("NextStepId")
                    .OnDelete(DeleteBehavior.SetNull);

                // WithMany("Steps") pairs this key with the map's Steps collection, and deleting a
                // map deletes its steps.
                b.HasOne("WelveLia.AI.Models.Graph.PigProcessMap", "ProcessMap")
                    .WithMany("Steps")
                    .HasForeignKey("ProcessMapId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("NextStep");

                b.Navigation("ProcessMap");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigProcessVariant", b =>
            {
                b.HasOne("WelveLia.AI.Models.Graph.PigProcessMap", "ProcessMap")
                    .WithMany()
                    .HasForeignKey("ProcessMapId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("ProcessMap");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigSLADefinition", b =>
            {
                // A one-to-one relationship with the dependent key on PigSLADefinition; deleting a
                // step deletes its SLA definition.
                b.HasOne("WelveLia.AI.Models.Graph.PigProcessStep", "ProcessStep")
                    .WithOne("SlaDefinition")
                    .HasForeignKey("WelveLia.AI.Models.Graph.PigSLADefinition", "ProcessStepId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("ProcessStep");
            });

        modelBuilder.Entity("WelveLia.AI.Models.Ocel.ObjectTypeDefinition", b =>
            {
                // Object type definitions block deletion of their business process.
                b.HasOne("WelveLia.AI.Persistence.Entities.BusinessProcess", "BusinessProcess")
                    .WithMany()
                    .HasForeignKey("BusinessProcessId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.Navigation("BusinessProcess");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.ActivityMapping", b =>
            {
                // No navigation is declared (null). A canonical activity cannot be deleted while
                // any mapping still points at it.
                b.HasOne("WelveLia.AI.Persistence.Entities.CanonicalActivity", null)
                    .WithMany()
                    .HasForeignKey("CanonicalActivityId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.AgentRunAuditEntry", b =>
            {
                // RESTRICT here means an agent session cannot be deleted while audit entries
                // reference it, so the audit rows must be removed first.
                b.HasOne("WelveLia.AI.Persistence.Entities.AgentSessionRecord", null)
                    .WithMany()
                    .HasForeignKey("AgentSessionId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.AgentSessionRecord", b =>
            {
                // The optional key on ParentSessionId refers to the same table. A parent session
                // cannot be deleted while a child session still references it.
                b.HasOne("WelveLia.AI.Persistence.Entities.AgentSessionRecord", null)
                    .WithMany()
                    .HasForeignKey("ParentSessionId")
                    .OnDelete(DeleteBehavior.Restrict);
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.BiExport", b =>
            {
                // A one-to-one relationship with the dependent key on BiExport; deleting a
                // business process deletes its export row.
                b.HasOne("WelveLia.AI.Persistence.Entities.BusinessProcess", null)
                    .WithOne()
                    .HasForeignKey("WelveLia.AI.Persistence.Entities.BiExport", "BusinessProcessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.BusinessProcessEventType", b =>
            {
                // WithMany("EventTypes") pairs this key with the process's collection, and event
                // types are deleted with their process.
                b.HasOne("WelveLia.AI.Persistence.Entities.BusinessProcess", null)
                    .WithMany("EventTypes")
                    .HasForeignKey("BusinessProcessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.BusinessProcessKpiTarget", b =>
            {
                // KPI targets likewise belong to the process's KpiTargets collection and are
                // deleted with it.
                b.HasOne("WelveLia.AI.Persistence.Entities.BusinessProcess", null)
                    .WithMany("KpiTargets")
                    .HasForeignKey("BusinessProcessId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.ChatAttachment", b =>
            {
                // The key is optional. A job cannot be deleted while an attachment records it as
                // ConsumedByJob, and attachments without a job are not affected.
                b.HasOne("WelveLia.AI.Persistence.Entities.IngestionJob", "ConsumedByJob")
                    .WithMany()
                    .HasForeignKey("ConsumedByJobId")
                    .OnDelete(DeleteBehavior.Restrict);

                b.Navigation("ConsumedByJob");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.ComparisonSnapshot", b =>
            {
                // Deleting a comparison context deletes its snapshot links. A ProcessSnapshot used
                // in any comparison uses RESTRICT below and cannot be deleted until those links
                // are gone.
                b.HasOne("WelveLia.AI.Persistence.Entities.ComparisonContext", null)
                    .WithMany()
                    .HasForeignKey("ComparisonContextId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("WelveLia.AI.Persistence.Entities.ProcessSnapshot", null)
                    .WithMany()
                    .HasForeignKey("ProcessSnapshotId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.IngestionEvent", b =>
            {
                // Events belong to the job's Events collection, and deleting an IngestionJob
                // deletes all of its events in the database.
                b.HasOne("WelveLia.AI.Persistence.Entities.IngestionJob", "Job")
                    .WithMany("Events")
                    .HasForeignKey("JobId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Job");
            });

        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.IngestionJob", b =>
            {
                // No OnDelete is given, so EF uses its default for optional keys, ClientSetNull.
                // The database key uses NO ACTION, so deleting a referenced connection fails in
                // the database unless EF has the jobs loaded and clears their key first.
                b.HasOne("WelveLia.AI.Models.Operator.OperatorConnection", "OperatorConnection")
                    .WithMany()
                    .HasForeignKey("OperatorConnectionId");

                b.Navigation("OperatorConnection");
            });

        // The final blocks only declare the inverse navigations named in the WithMany and WithOne
        // calls above; they add no columns or keys.
        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigProcessMap", b =>
            {
                b.Navigation("Steps");
            });

        // Rules and SlaDefinition are the step-side ends of the PigBusinessRule and
        // PigSLADefinition relationships.
        modelBuilder.Entity("WelveLia.AI.Models.Graph.PigProcessStep", b =>
            {
                b.Navigation("Rules");

                b.Navigation("SlaDefinition");
            });

        // EventTypes and KpiTargets are the collections filled through the cascading keys on the
        // two child entities.
        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.BusinessProcess", b =>
            {
                b.Navigation("EventTypes");

                b.Navigation("KpiTargets");
            });

        // Events is the job-side collection of the IngestionEvent relationship.
        modelBuilder.Entity("WelveLia.AI.Persistence.Entities.IngestionJob", b =>
            {
                b.Navigation("Events");
            });
#pragma warning restore 612, 618
    }
}
