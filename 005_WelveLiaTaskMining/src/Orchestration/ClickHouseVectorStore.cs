using ClickHouse.Client.ADO;
using ClickHouse.Client.Copy;
using ClickHouse.Client.Utility;
using WelveLia.TaskMining.Engine.Vectors;

namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// The engine's vector store over the <see cref="EmbeddingStoreSchema"/> tables: vectors are kept per
/// embedder model in TaskMiningEmbeddings; RetainOnly writes the run's kept hashes to the vocabulary
/// table and deletes the model's other vectors.
/// </summary>
public sealed class ClickHouseVectorStore(string connectionString, string model, string runId) : IVectorStore
{
    private const string Table = EmbeddingStoreSchema.EmbeddingsTable;

    public async Task<IReadOnlySet<string>> FindStoredAsync(IReadOnlyCollection<string> hashes, CancellationToken cancellationToken) =>
        (await ReadAsync(hashes, cancellationToken)).Keys.ToHashSet(StringComparer.Ordinal);

    public async Task<int?> StoredDimensionAsync(CancellationToken cancellationToken)
    {
        await using var connection = new ClickHouseConnection(connectionString);
        await using var command = Command(connection, $"SELECT length(Embedding) FROM {Table} WHERE Model = {{model:String}} LIMIT 1");
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return value is null or DBNull ? null : Convert.ToInt32(value);
    }

    public async Task<IReadOnlyDictionary<string, float[]>> ReadAsync(IReadOnlyCollection<string> hashes, CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, float[]>(StringComparer.Ordinal);
        await using var connection = new ClickHouseConnection(connectionString);
        // Chunks keep the parameter list within request limits.
        foreach (var chunk in hashes.Distinct().Chunk(1000))
        {
            await using var command = Command(connection,
                $"SELECT UniqueHash, any(Embedding) FROM {Table} WHERE Model = {{model:String}} AND has({{hashes:Array(String)}}, UniqueHash) GROUP BY UniqueHash");
            command.AddParameter("hashes", chunk);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                result[reader.GetString(0)] = (float[])reader.GetValue(1);
        }
        return result;
    }

    public Task AppendAsync(IReadOnlyList<string> hashes, IReadOnlyList<float[]> vectors, CancellationToken cancellationToken) =>
        BulkAsync(Table, ["Model", "UniqueHash", "Embedding"],
            hashes.Select((hash, i) => new object[] { model, hash, vectors[i] }), cancellationToken);

    public async Task RetainOnlyAsync(IReadOnlyCollection<string> hashes, CancellationToken cancellationToken)
    {
        await BulkAsync(EmbeddingStoreSchema.VocabTable, ["RunId", "UniqueHash"],
            hashes.Select(hash => new object[] { runId, hash }), cancellationToken);
        await ExecuteAsync($"ALTER TABLE {Table} DELETE WHERE Model = {{model:String}} AND UniqueHash NOT IN " +
            $"(SELECT UniqueHash FROM {EmbeddingStoreSchema.VocabTable} WHERE RunId = {{run:String}})", cancellationToken);
    }

    public Task ForgetModelAsync(CancellationToken cancellationToken) =>
        ExecuteAsync($"ALTER TABLE {Table} DELETE WHERE Model = {{model:String}}", cancellationToken);

    private async Task ExecuteAsync(string sql, CancellationToken cancellationToken)
    {
        await using var connection = new ClickHouseConnection(connectionString);
        await using var command = Command(connection, sql);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private async Task BulkAsync(string table, string[] columns, IEnumerable<object[]> rows, CancellationToken cancellationToken)
    {
        await using var connection = new ClickHouseConnection(connectionString);
        using var bulk = new ClickHouseBulkCopy(connection) { DestinationTableName = table, ColumnNames = columns };
        await bulk.InitAsync();
        await bulk.WriteToServerAsync(rows, cancellationToken);
    }

    private ClickHouseCommand Command(ClickHouseConnection connection, string sql)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.AddParameter("model", model);
        command.AddParameter("run", runId);
        return command;
    }
}
