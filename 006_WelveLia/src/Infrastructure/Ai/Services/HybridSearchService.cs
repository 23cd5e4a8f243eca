/*
 * Runs the hybrid search as SQL functions in the "ai" schema and reads their rows into
 * HybridSearchResult. Both methods bind the fields of HybridSearchParameters to named function
 * arguments and load the whole result list before returning. SearchAsync calls hybrid_search, and
 * SearchWithHighlightAsync calls hybrid_search_with_highlight with three extra word limits.
 * Neither method ranks, filters or merges anything in C#: scores, ranks and snippets come back as
 * the functions return them.
 */
using Microsoft.EntityFrameworkCore;
using Pgvector;
using WelveLia.AI.Persistence;

namespace WelveLia.Infrastructure.Ai.Services;

public class HybridSearchService : IHybridSearchService
{
    private readonly AiDbContext _context;

    public HybridSearchService(AiDbContext context)
    {
        _context = context;
    }

    public async Task<IEnumerable<HybridSearchResult>> SearchAsync(HybridSearchParameters parameters)
    {
        // The aliases must match HybridSearchResult property names exactly, because SqlQueryRaw
        // maps columns to properties by name. NULL::text keeps a typed HighlightedSnippet column
        // in the result. The named "arg => value" form makes the call independent of the
        // function's argument order.
        const string sql =
            """
            SELECT
                fragment_id AS "FragmentId",
                score AS "Score",
                ft_rank AS "FtRank",
                sem_rank AS "SemRank",
                snippet AS "Snippet",
                NULL::text AS "HighlightedSnippet",
                meta AS "Meta"
            FROM "ai".hybrid_search(
                q_text => @q_text,
                q_embedding => @q_embedding,
                q_lang => @q_lang,
                k_results => @k_results,
                k_ft_pool => @k_ft_pool,
                k_sem_pool => @k_sem_pool,
                rrf_k => @rrf_k,
                w_ft => @w_ft,
                w_sem => @w_sem,
                filter_lang => @filter_lang,
                filter_doc_id => @filter_doc_id,
                filter_node_id => @filter_node_id
            )
            """;

        // Values go in as typed Npgsql parameters instead of being spliced into the SQL text. A
        // null QueryText becomes an empty string and a null Language becomes "ru". The embedding
        // and the three filters keep their nullable values.
        var results = await _context.Database.SqlQueryRaw<HybridSearchResult>(
                sql,
                new Npgsql.NpgsqlParameter<string>("@q_text", parameters.QueryText ?? string.Empty),
                new Npgsql.NpgsqlParameter<Vector?>("@q_embedding", parameters.QueryEmbedding),
                new Npgsql.NpgsqlParameter<string>("@q_lang", parameters.Language ?? "ru"),
                new Npgsql.NpgsqlParameter<int>("@k_results", parameters.MaxResults),
                new Npgsql.NpgsqlParameter<int>("@k_ft_pool", parameters.FtPoolSize),
                new Npgsql.NpgsqlParameter<int>("@k_sem_pool", parameters.SemPoolSize),
                new Npgsql.NpgsqlParameter<int>("@rrf_k", parameters.RrfK),
                new Npgsql.NpgsqlParameter<float>("@w_ft", parameters.FtWeight),
                new Npgsql.NpgsqlParameter<float>("@w_sem", parameters.SemWeight),
                new Npgsql.NpgsqlParameter<string?>("@filter_lang", parameters.FilterLanguage),
                new Npgsql.NpgsqlParameter<Guid?>("@filter_doc_id", parameters.FilterDocumentId),
                new Npgsql.NpgsqlParameter<Guid?>("@filter_node_id", parameters.FilterNodeId)
            ).ToListAsync();

        // The list is fully materialized, so the caller gets rows already read from the database.
        return results;
    }

    public async Task<IEnumerable<HybridSearchResult>> SearchWithHighlightAsync(HybridSearchParameters parameters)
    {
        // Same column list as SearchAsync, except that highlighted_snippet now comes from the
        // function itself.
        const string sql =
            """
            SELECT
                fragment_id AS "FragmentId",
                score AS "Score",
                ft_rank AS "FtRank",
                sem_rank AS "SemRank",
                snippet AS "Snippet",
                highlighted_snippet AS "HighlightedSnippet",
                meta AS "Meta"
            FROM "ai".hybrid_search_with_highlight(
                q_text => @q_text,
                q_embedding => @q_embedding,
                q_lang => @q_lang,
                k_results => @k_results,
                k_ft_pool => @k_ft_pool,
                k_sem_pool => @k_sem_pool,
                rrf_k => @rrf_k,
                w_ft => @w_ft,
                w_sem => @w_sem,
                filter_lang => @filter_lang,
                filter_doc_id => @filter_doc_id,
                filter_node_id => @filter_node_id,
                highlight_max_words => @highlight_max_words,
                highlight_min_words => @highlight_min_words,
                highlight_short_word => @highlight_short_word
            )
            """;

        // The first twelve bindings repeat those in SearchAsync, so a change to either set has to
        // be made in both. The last three carry the highlighting word limits.
        var results = await _context.Database.SqlQueryRaw<HybridSearchResult>(
                sql,
                new Npgsql.NpgsqlParameter<string>("@q_text", parameters.QueryText ?? string.Empty),
                new Npgsql.NpgsqlParameter<Vector?>("@q_embedding", parameters.QueryEmbedding),
                new Npgsql.NpgsqlParameter<string>("@q_lang", parameters.Language ?? "ru"),
                new Npgsql.NpgsqlParameter<int>("@k_results", parameters.MaxResults),
                new Npgsql.NpgsqlParameter<int>("@k_ft_pool", parameters.FtPoolSize),
                new Npgsql.NpgsqlParameter<int>("@k_sem_pool", parameters.SemPoolSize),
                new Npgsql.NpgsqlParameter<int>("@rrf_k", parameters.RrfK),
                new Npgsql.NpgsqlParameter<float>("@w_ft", parameters.FtWeight),
                new Npgsql.NpgsqlParameter<float>("@w_sem", parameters.SemWeight),
                new Npgsql.NpgsqlParameter<string?>("@filter_lang", parameters.FilterLanguage),
                new Npgsql.NpgsqlParameter<Guid?>("@filter_doc_id", parameters.FilterDocumentId),
                new Npgsql.NpgsqlParameter<Guid?>("@filter_node_id", parameters.FilterNodeId),
                new Npgsql.NpgsqlParameter<int>("@highlight_max_words", parameters.HighlightMaxWords),
                new Npgsql.NpgsqlParameter<int>("@highlight_min_words", parameters.HighlightMinWords),
                new Npgsql.NpgsqlParameter<int>("@highlight_short_word", parameters.HighlightShortWord)
            ).ToListAsync();

        // Like SearchAsync, the rows are read in full before being returned.
        return results;
    }
}
