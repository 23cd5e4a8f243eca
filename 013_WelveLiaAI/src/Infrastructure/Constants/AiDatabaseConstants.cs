using System.Text.RegularExpressions;

namespace WelveLia.AI.Infrastructure.Constants;

/// <summary>
/// Database constants for the WelveLia.AI project.
/// Contains SQL queries, validation constants, and database-related configuration.
/// </summary>
public static class AiDatabaseConstants
{
    /// <summary>
    /// Database schema name for AI-related tables.
    /// </summary>
    public const string SchemaName = "ai";

    /// <summary>
    /// Maximum length for source system identifier.
    /// </summary>
    public const int SourceSystemMaxLength = 256;

    /// <summary>
    /// Pattern for valid table names to prevent SQL injection.
    /// </summary>
    public const string TableNamePattern = @"^[a-zA-Z_][a-zA-Z0-9_]*$";

    /// <summary>
    /// Validates a table name against the safe pattern.
    /// </summary>
    private static string ValidateTableName(string tableName)
    {
        // Table names are written into the SQL text because parameters cannot stand in for
        // identifiers. This check limits that text to plain identifiers. Null, empty and
        // whitespace-only names are rejected first.
        if (string.IsNullOrWhiteSpace(tableName))
            throw new ArgumentException("Table name cannot be null or empty", nameof(tableName));

        // Allows an ASCII letter or underscore followed by letters, digits or underscores. For
        // example, "DocFragments" passes and "Doc Fragments" fails. Callers wrap the name in
        // double quotes, so it stays case-sensitive: "docfragments" names a different table from
        // "DocFragments".
        if (!Regex.IsMatch(tableName, TableNamePattern))
            throw new ArgumentException($"Table name '{tableName}' contains invalid characters. Only letters, numbers, and underscores are allowed.", nameof(tableName));

        // Returns the name unchanged so it can be used inline in the interpolated SQL. Every query
        // builder calls this each time it builds SQL, so an invalid name throws ArgumentException
        // then, before any command is sent.
        return tableName;
    }

    /// <summary>
    /// SQL query constants for database operations.
    /// Table names are validated against injection by <see cref="ValidateTableName"/>.
    /// </summary>
    public static class Queries
    {
        /// <summary>
        /// SQL for hybrid search combining full-text and vector search via PostgreSQL function.
        /// </summary>
        public const string HybridSearch = @"SELECT fragment_id, score, ft_rank, sem_rank, snippet, meta
              FROM ""ai"".hybrid_search(
                  q_text := @queryText,
                  q_embedding := @queryEmbedding,
                  q_lang := @lang,
                  k_results := @limit,
                  w_ft := @ftWeight,
                  w_sem := @semanticWeight,
                  filter_lang := @filterLang,
                  filter_doc_id := @filterDocId
              )";

        /// <summary>
        /// SQL for deleting fragments by document ID.
        /// </summary>
        public static string DeleteByDocumentId(string tableName) => @$"DELETE FROM ""{SchemaName}"".""{ValidateTableName(tableName)}""
               WHERE ""DocumentId"" = @documentId";

        /// <summary>
        /// SQL for selecting file metadata by file path. The table (InitialAiModels) keeps the hash, index time, fragment
        /// count and language in its columns Checksum, IndexedAt, FileSize and LastModified.
        /// </summary>
        public static string SelectFileMetadata(string tableName) => @$"SELECT ""Id"", ""FilePath"", ""Checksum"", ""IndexedAt"", ""FileSize"", ""LastModified"", ""DocumentId""
               FROM ""{SchemaName}"".""{ValidateTableName(tableName)}""
               WHERE ""FilePath"" = @filePath
               LIMIT 1";

        /// <summary>
        /// SQL for selecting document ID by file path.
        /// </summary>
        public static string SelectDocumentIdByFilePath(string tableName) => @$"SELECT ""DocumentId"" FROM ""{SchemaName}"".""{ValidateTableName(tableName)}""
               WHERE ""FilePath"" = @filePath";

        /// <summary>
        /// SQL for upserting a document fragment.
        /// </summary>
        public static string UpsertFragment(string tableName) => @$"INSERT INTO ""{SchemaName}"".""{ValidateTableName(tableName)}""
                   (""Id"", ""DocumentId"", ""Lang"", ""Kind"", ""ContentMd"", ""ContentPlain"",
                    ""Embedding"", ""SectionPath"", ""Meta"")
               VALUES (@id, @documentId, @lang, @kind, @contentMd, @contentPlain,
                    @embedding, @sectionPath, @meta::jsonb)
               ON CONFLICT (""Id"") DO UPDATE SET
                   ""DocumentId"" = EXCLUDED.""DocumentId"",
                   ""Lang"" = EXCLUDED.""Lang"",
                   ""Kind"" = EXCLUDED.""Kind"",
                   ""ContentMd"" = EXCLUDED.""ContentMd"",
                   ""ContentPlain"" = EXCLUDED.""ContentPlain"",
                   ""Embedding"" = EXCLUDED.""Embedding"",
                   ""SectionPath"" = EXCLUDED.""SectionPath"",
                   ""Meta"" = EXCLUDED.""Meta""";

        /// <summary>
        /// SQL for selecting a fragment by ID.
        /// </summary>
        public static string SelectFragmentById(string tableName) => @$"SELECT ""Id"", ""DocumentId"", ""Lang"", ""Kind"", ""ContentMd"", ""ContentPlain"",
                      ""Embedding"", ""SectionPath"", ""Meta""
               FROM ""{SchemaName}"".""{ValidateTableName(tableName)}""
               WHERE ""Id"" = @id
               LIMIT 1";

        /// <summary>
        /// SQL for vector similarity search.
        /// </summary>
        public static string VectorSearch(string tableName, bool filterByDocument, bool filterByLang) => @$"SELECT ""Id"", ""DocumentId"", ""Lang"", ""Kind"", ""ContentMd"", ""ContentPlain"",
                      ""Embedding"", ""SectionPath"", ""Meta"", ""Embedding"" <=> @embedding AS distance
               FROM ""{SchemaName}"".""{ValidateTableName(tableName)}""
               WHERE ""Embedding"" IS NOT NULL
                 {(filterByDocument ? "AND \"DocumentId\" = @documentId" : string.Empty)}
                 {(filterByLang ? "AND \"Lang\" = @lang" : string.Empty)}
               ORDER BY distance
               LIMIT @limit";

        /// <summary>
        /// SQL for upserting file metadata.
        /// </summary>
        public static string UpsertFileMetadata(string tableName) => @$"INSERT INTO ""{SchemaName}"".""{ValidateTableName(tableName)}""
                   (""Id"", ""FilePath"", ""Checksum"", ""IndexedAt"", ""FileSize"", ""LastModified"", ""DocumentId"")
               VALUES (@id, @filePath, @fileHash, @lastIndexedAt, @fragmentCount, @language, @documentId)
               ON CONFLICT (""Id"") DO UPDATE SET
                   ""FilePath"" = EXCLUDED.""FilePath"",
                   ""Checksum"" = EXCLUDED.""Checksum"",
                   ""IndexedAt"" = EXCLUDED.""IndexedAt"",
                   ""FileSize"" = EXCLUDED.""FileSize"",
                   ""LastModified"" = EXCLUDED.""LastModified"",
                   ""DocumentId"" = EXCLUDED.""DocumentId""";

        /// <summary>
        /// SQL for deleting file metadata by file path.
        /// </summary>
        public static string DeleteByFilePath(string tableName) => @$"DELETE FROM ""{SchemaName}"".""{ValidateTableName(tableName)}""
               WHERE ""FilePath"" = @filePath";
    }
}
