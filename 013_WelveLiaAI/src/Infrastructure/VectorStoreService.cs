/*
 * Reads and writes document fragments with their pgvector embeddings, plus per-file indexing
 * metadata, through raw Npgsql commands against the "ai" schema. Each method opens its own pooled
 * connection from the keyed data source and disposes it before returning, so no connection or
 * transaction outlives a call. Most SQL text comes from AiDatabaseConstants.Queries with fixed
 * table names; the two hybrid-search statements are written inline. Rows pass through
 * ReadDocFragment, whose fixed column ordinals must match every SELECT list that feeds it.
 * Metadata upserts first look up the row stored for the same path, so indexing one file again
 * updates a single row.
 */
using WelveLia.AI.Infrastructure.Constants;
using WelveLia.AI.Models;
using Npgsql;
using Pgvector;
using System.Data.Common;
using Microsoft.Extensions.DependencyInjection;

namespace WelveLia.AI.Infrastructure;

public class VectorStoreService : IVectorStoreService
{
    private readonly NpgsqlDataSource _dataSource;

    /// <summary>
    /// The container supplies the data source registered under the key "AI". A null source fails
    /// here at construction rather than on the first query.
    /// </summary>
    public VectorStoreService([FromKeyedServices("AI")] NpgsqlDataSource dataSource)
    {
        _dataSource = dataSource ?? throw new ArgumentNullException(nameof(dataSource));
    }

    /// <summary>
    /// Performs vector similarity search using direct pgvector queries.
    /// </summary>
    public async Task<IEnumerable<(DocFragmentRecord record, double distance)>> VectorSearchAsync(
        ReadOnlyMemory<float> embedding,
        int limit = 20,
        Guid? filterDocumentId = null,
        string? filterLang = null,
        CancellationToken ct = default)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct);

        // The two flags passed to VectorSearch decide which AND clauses appear in the SQL. The
        // parameters below are added under exactly the same conditions, because a clause without
        // its parameter fails when the command runs. An empty filterLang counts as no filter, the
        // same as null.
        await using var cmd = new NpgsqlCommand(AiDatabaseConstants.Queries.VectorSearch(
            "DocFragments", filterDocumentId.HasValue, !string.IsNullOrEmpty(filterLang)), connection);
        // The embedding is copied into a pgvector Vector. In the query, <=> is pgvector's
        // cosine-distance operator, and ORDER BY distance returns the nearest rows first, at most
        // limit of them.
        cmd.Parameters.AddWithValue("@embedding", new Vector(embedding.ToArray()));
        cmd.Parameters.AddWithValue("@limit", limit);
        if (filterDocumentId.HasValue)
        {
            cmd.Parameters.AddWithValue("@documentId", filterDocumentId.Value);
        }
        if (!string.IsNullOrEmpty(filterLang))
        {
            cmd.Parameters.AddWithValue("@lang", filterLang);
        }

        var results = new List<(DocFragmentRecord record, double distance)>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Ordinal 9 is the computed distance, which comes after the nine fragment columns that
            // ReadDocFragment reads at ordinals 0 to 8. A NULL distance is reported as 0.0; rows
            // whose embedding is NULL are already removed by the WHERE clause.
            var distance = await reader.IsDBNullAsync(9, ct) ? 0.0 : reader.GetDouble(9);
            results.Add((ReadDocFragment(reader), distance));
        }

        return results;
    }

    /// <summary>
    /// Upserts fragments using direct pgvector queries within a transaction.
    /// </summary>
    public async Task UpsertAsync(
        IEnumerable<DocFragmentRecord> records,
        CancellationToken ct = default)
    {
        // The input is materialised once, so Count and the loop never enumerate a lazy sequence
        // twice. An empty batch returns before any connection is opened.
        var recordList = records as IReadOnlyList<DocFragmentRecord> ?? records.ToList();
        if (recordList.Count == 0) return;

        await using var connection = await _dataSource.OpenConnectionAsync(ct);
        // All upserts share one transaction. If any command or the cancellation token throws, the
        // transaction is disposed without CommitAsync and every earlier row is rolled back, so a
        // batch is stored entirely or not at all.
        await using var transaction = await connection.BeginTransactionAsync(ct);

        foreach (var r in recordList)
        {
            // Each row conflicts on Id. Upserting a fragment again with the same Id overwrites all
            // of its columns instead of adding a duplicate row.
            await using var cmd = new NpgsqlCommand(AiDatabaseConstants.Queries.UpsertFragment("DocFragments"), connection, transaction);
            cmd.Parameters.AddWithValue("@id", r.Id);
            cmd.Parameters.AddWithValue("@documentId", r.DocumentId);
            cmd.Parameters.AddWithValue("@lang", r.Lang);
            cmd.Parameters.AddWithValue("@kind", r.Kind);
            cmd.Parameters.AddWithValue("@contentMd", r.ContentMd);
            cmd.Parameters.AddWithValue("@contentPlain", r.ContentPlain);
            // A record without an embedding is sent as SQL NULL. A record with one has its floats
            // copied into a pgvector value, whose length must match the column's declared
            // dimension.
            cmd.Parameters.AddWithValue("@embedding", r.Embedding.HasValue ? (object)new Vector(r.Embedding.Value.ToArray()) : DBNull.Value);
            cmd.Parameters.AddWithValue("@sectionPath", r.SectionPath ?? Array.Empty<string>());
            // A missing section path becomes an empty text array and missing meta becomes "{}".
            // The SQL casts meta to jsonb, so any supplied string must be valid JSON text.
            cmd.Parameters.AddWithValue("@meta", r.Meta ?? "{}");
            await cmd.ExecuteNonQueryAsync(ct);
        }

        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Gets a fragment by ID using direct pgvector queries.
    /// </summary>
    public async Task<DocFragmentRecord?> GetAsync(Guid id, CancellationToken ct = default)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct);

        await using var cmd = new NpgsqlCommand(AiDatabaseConstants.Queries.SelectFragmentById("DocFragments"), connection);
        cmd.Parameters.AddWithValue("@id", id);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // At most one row is read, so an unknown id returns null rather than throwing.
        return await reader.ReadAsync(ct) ? ReadDocFragment(reader) : null;
    }

    /// <summary>
    /// Deletes fragments by document id using direct pgvector queries.
    /// </summary>
    public async Task DeleteByDocumentIdAsync(Guid documentId, CancellationToken ct = default)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct);

        await using var cmd = new NpgsqlCommand(AiDatabaseConstants.Queries.DeleteByDocumentId("DocFragments"), connection);
        cmd.Parameters.AddWithValue("@documentId", documentId);
        // Deletes every fragment of the document in one statement. When no rows match, nothing
        // happens and no error is raised.
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Gets file metadata for incremental indexing.
    /// </summary>
    public async Task<IndexedFileMetadata?> GetFileMetadataAsync(string filePath, CancellationToken ct = default)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct);

        await using var cmd = new NpgsqlCommand(AiDatabaseConstants.Queries.SelectFileMetadata("IndexedFileMetadata"), connection);
        cmd.Parameters.AddWithValue("@filePath", filePath);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        // Ordinals follow the SELECT list of SelectFileMetadata: ordinal 4 is read as an int into
        // FragmentCount and ordinal 5 as a string into Language, so those columns must hold values
        // of those types. A NULL in any of the seven columns throws on read. When no row matches
        // the path, the method returns null.
        if (await reader.ReadAsync(ct))
        {
            return new IndexedFileMetadata
            {
                Id = reader.GetGuid(0),
                FilePath = reader.GetString(1),
                FileHash = reader.GetString(2),
                LastIndexedAt = reader.GetDateTime(3),
                FragmentCount = reader.GetInt32(4),
                Language = reader.GetString(5),
                DocumentId = reader.GetGuid(6)
            };
        }

        return null;
    }

    /// <summary>
    /// Upserts file metadata for incremental indexing.
    /// </summary>
    public async Task UpsertFileMetadataAsync(
        IndexedFileMetadata metadata,
        CancellationToken ct = default)
    {
        // First check if this file is already indexed
        var existing = await GetFileMetadataAsync(metadata.FilePath, ct);
        // The lookup ran on its own connection, which is closed before this method opens another,
        // so the lookup and the write are two separate statements. The caller's object is changed
        // in place, so after the call its Id equals the stored row's Id.
        if (existing is not null)
        {
            // Reuse the existing row's id so the upsert updates that row.
            metadata.Id = existing.Id;
        }

        // Upsert metadata
        await using var connection = await _dataSource.OpenConnectionAsync(ct);

        await using var cmd = new NpgsqlCommand(AiDatabaseConstants.Queries.UpsertFileMetadata("IndexedFileMetadata"), connection);
        cmd.Parameters.AddWithValue("@id", metadata.Id);
        cmd.Parameters.AddWithValue("@filePath", metadata.FilePath);
        cmd.Parameters.AddWithValue("@fileHash", metadata.FileHash);
        cmd.Parameters.AddWithValue("@lastIndexedAt", metadata.LastIndexedAt);
        cmd.Parameters.AddWithValue("@fragmentCount", metadata.FragmentCount);
        cmd.Parameters.AddWithValue("@language", metadata.Language);
        cmd.Parameters.AddWithValue("@documentId", metadata.DocumentId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Deletes file metadata and associated fragments for a given file path.
    /// </summary>
    public async Task DeleteByFilePathAsync(string filePath, CancellationToken ct = default)
    {
        await using var connection = await _dataSource.OpenConnectionAsync(ct);

        // Get the DocumentId before deleting
        Guid? documentId = null;
        // All three statements in this method reuse one connection without a transaction, and each
        // command is disposed before the next one is created.
        await using (var cmd = new NpgsqlCommand(AiDatabaseConstants.Queries.SelectDocumentIdByFilePath("IndexedFileMetadata"), connection))
        {
            cmd.Parameters.AddWithValue("@filePath", filePath);
            var result = await cmd.ExecuteScalarAsync(ct);
            // ExecuteScalarAsync gives null when no row has this path and DBNull when the row's
            // DocumentId is NULL. In both cases documentId stays null, and only the metadata
            // delete below runs.
            if (result is not null and not DBNull)
            {
                documentId = (Guid)result;
            }
        }

        // Delete fragments first
        if (documentId.HasValue)
        {
            // Fragments are deleted before the metadata. If this delete throws, the metadata row
            // still holds the DocumentId, so a retry can find the fragments again.
            await using var cmd = new NpgsqlCommand(AiDatabaseConstants.Queries.DeleteByDocumentId("DocFragments"), connection);
            cmd.Parameters.AddWithValue("@documentId", documentId.Value);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Delete metadata
        await using (var cmd = new NpgsqlCommand(AiDatabaseConstants.Queries.DeleteByFilePath("IndexedFileMetadata"), connection))
        {
            // Deleting an unknown path affects no rows and does not throw.
            cmd.Parameters.AddWithValue("@filePath", filePath);
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Performs hybrid search combining full-text and vector similarity using PostgreSQL function.
    /// </summary>
    public async Task<IEnumerable<(DocFragmentRecord record, double score, double ftRank, double semRank)>>
        HybridSearchAsync(
            string queryText,
            ReadOnlyMemory<float> queryEmbedding,
            int limit = 20,
            Guid? filterDocumentId = null,
            string? filterLang = null,
            float ftWeight = 1.0f,
            float semanticWeight = 1.0f,
            CancellationToken ct = default)
    {
        // Two queries run on one connection. The database function ranks fragment ids and returns
        // their scores, a second query loads the full rows, and the two results are joined in the
        // function's ranking order.
        await using var connection = await _dataSource.OpenConnectionAsync(ct);

        // Get ranked fragment IDs from hybrid search function
        var fragmentIds = new List<(Guid fragmentId, double score, double ftRank, double semRank)>();

        // The block scope disposes this command's reader before the second command starts, because
        // one Npgsql connection cannot start another command while a reader is still open.
        await using (var cmd = new NpgsqlCommand(
            @"SELECT fragment_id, score, ft_rank, sem_rank, snippet, meta
              FROM ""ai"".hybrid_search(
                  q_text := @queryText,
                  q_embedding := @queryEmbedding,
                  q_lang := @lang,
                  k_results := @limit,
                  w_ft := @ftWeight,
                  w_sem := @semanticWeight,
                  filter_lang := @filterLang,
                  filter_doc_id := @filterDocId
              )", connection))
        {
            cmd.Parameters.AddWithValue("@queryText", queryText);
            cmd.Parameters.AddWithValue("@queryEmbedding", new Vector(queryEmbedding.ToArray()));
            // When no filter language is given, q_lang receives "ru" while filter_lang receives
            // NULL; the database function decides how it uses each of the two.
            cmd.Parameters.AddWithValue("@lang", filterLang ?? "ru");
            cmd.Parameters.AddWithValue("@limit", limit);
            cmd.Parameters.AddWithValue("@ftWeight", ftWeight);
            cmd.Parameters.AddWithValue("@semanticWeight", semanticWeight);
            // The casts to object let the null-coalescing operator substitute DBNull.Value, which
            // is how an absent filter reaches the function as SQL NULL.
            cmd.Parameters.AddWithValue("@filterLang", (object?)filterLang ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@filterDocId", (object?)filterDocumentId ?? DBNull.Value);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                fragmentIds.Add(ReadRankedFragmentId(reader));
            }
        }

        // An empty ranking skips the second round trip and returns an empty sequence.
        if (fragmentIds.Count == 0)
        {
            return Enumerable.Empty<(DocFragmentRecord, double, double, double)>();
        }

        // Fetch full fragment records in a single batch
        var results = new List<(DocFragmentRecord, double, double, double)>();

        await using (var cmd = new NpgsqlCommand(
            @"SELECT ""Id"", ""DocumentId"", ""Lang"", ""Kind"", ""ContentMd"", ""ContentPlain"",
                      ""Embedding"", ""SectionPath"", ""Meta""
               FROM ""ai"".""DocFragments""
               WHERE ""Id"" = ANY(@ids)", connection))
        {
            // All ranked ids travel in one uuid array parameter. ANY matches them in a single
            // query, but the rows come back in no guaranteed order.
            cmd.Parameters.AddWithValue("@ids", fragmentIds.Select(f => f.fragmentId).ToArray());

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            var recordsDict = new Dictionary<Guid, DocFragmentRecord>();

            while (await reader.ReadAsync(ct))
            {
                var record = ReadDocFragment(reader);
                // Keying the rows by Id lets the loop below restore the ranking order from
                // fragmentIds.
                recordsDict[record.Id] = record;
            }

            // Combine with scores
            foreach (var (fragmentId, score, ftRank, semRank) in fragmentIds)
            {
                // Ranked ids with no matching row, for example because the fragment was deleted
                // between the two queries, are skipped, so the result can be shorter than the
                // ranked list.
                if (recordsDict.TryGetValue(fragmentId, out var record))
                {
                    results.Add((record, score, ftRank, semRank));
                }
            }
        }

        return results;
    }

    private static (Guid fragmentId, double score, double ftRank, double semRank) ReadRankedFragmentId(NpgsqlDataReader reader)
    {
        var fragmentId = reader.GetGuid(0);
        // Ordinals 0 to 3 are the function's fragment_id, score, ft_rank and sem_rank. The scores
        // are read as single-precision floats and widened to double, and a NULL score or rank
        // becomes 0.0.
        var score = reader.IsDBNull(1) ? 0.0 : Convert.ToDouble(reader.GetFloat(1));
        var ftRank = reader.IsDBNull(2) ? 0.0 : Convert.ToDouble(reader.GetFloat(2));
        var semRank = reader.IsDBNull(3) ? 0.0 : Convert.ToDouble(reader.GetFloat(3));
        return (fragmentId, score, ftRank, semRank);
    }

    private static DocFragmentRecord ReadDocFragment(NpgsqlDataReader reader)
    {
        // Ordinals 0 to 8 must match the column order of every SELECT that feeds this method. A
        // NULL embedding becomes empty memory, a NULL section path becomes an empty array, and
        // NULL meta becomes "{}". These are the same defaults that UpsertAsync writes for missing
        // values.
        var embeddingVector = reader.IsDBNull(6) ? ReadOnlyMemory<float>.Empty : new ReadOnlyMemory<float>(((Vector)reader.GetValue(6)).ToArray());
        var sectionPath = reader.IsDBNull(7) ? Array.Empty<string>() : (string[])reader.GetValue(7);
        var meta = reader.IsDBNull(8) ? "{}" : reader.GetString(8);

        return new DocFragmentRecord
        {
            Id = reader.GetGuid(0),
            DocumentId = reader.GetGuid(1),
            Lang = reader.GetString(2),
            Kind = reader.GetString(3),
            ContentMd = reader.GetString(4),
            ContentPlain = reader.GetString(5),
            Embedding = embeddingVector,
            SectionPath = sectionPath,
            Meta = meta
        };
    }
}
