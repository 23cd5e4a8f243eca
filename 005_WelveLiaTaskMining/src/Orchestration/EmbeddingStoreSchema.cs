/*
 * Creates the two ClickHouse tables used by the vector store, one holding embeddings per model and
 * text hash and one holding per-run lists of hashes. EnsureAsync opens a connection and runs each
 * statement in Statements in order, so tables are created before use.
 */
using ClickHouse.Client.ADO;

namespace WelveLia.TaskMining.Orchestration;

// Схема таблиц ClickHouse для хранилища векторов C#-движка.
public static class EmbeddingStoreSchema
{
    public const string EmbeddingsTable = "TaskMiningEmbeddings";
    public const string VocabTable = "TaskMiningEmbeddingVocab";

    /// <summary>
    /// ReplacingMergeTree keyed on (Model, UniqueHash) collapses rows with the same model and hash
    /// during merges; the same hash under another model stays a separate row.
    /// </summary>
    public const string CreateEmbeddingsTable = """
        CREATE TABLE IF NOT EXISTS TaskMiningEmbeddings
        (
            Model LowCardinality(String),
            UniqueHash String,
            Embedding Array(Float32),
            CreatedAt DateTime DEFAULT now()
        )
        ENGINE = ReplacingMergeTree
        ORDER BY (Model, UniqueHash)
        """;

    /// <summary>
    /// Vocabulary rows are dropped by TTL one day after CreatedAt.
    /// </summary>
    public const string CreateVocabTable = """
        CREATE TABLE IF NOT EXISTS TaskMiningEmbeddingVocab
        (
            RunId String,
            UniqueHash String,
            CreatedAt DateTime DEFAULT now()
        )
        ENGINE = MergeTree
        ORDER BY (RunId, UniqueHash)
        TTL CreatedAt + INTERVAL 1 DAY
        """;

    public static async Task EnsureAsync(string connectionString, CancellationToken cancellationToken)
    {
        await using var connection = new ClickHouseConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        // IF NOT EXISTS makes repeated calls harmless when the tables already exist.
        foreach (var sql in Statements)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    public static IReadOnlyList<string> Statements { get; } =
    [
        CreateEmbeddingsTable,
        CreateVocabTable,
    ];
}
