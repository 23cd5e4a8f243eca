/*
 * Declares raw SQL execution with three result shapes: none, one nullable value, or rows as
 * column-name dictionaries. Optional DbParameter sequences follow the token, so values can be
 * bound instead of written into the SQL text.
 */
using System.Data.Common;

namespace WelveLia.Application.Interfaces.DataSets;

public interface ISqlDatabaseService
{
    Task ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken,
        IEnumerable<DbParameter>? parameters = default);

    Task<object?> ExecuteScalarAsync(string sql, CancellationToken cancellationToken,
        IEnumerable<DbParameter>? parameters = default);

    Task<IEnumerable<Dictionary<string, object>>> ExecuteQueryAsync(string sql, CancellationToken cancellationToken,
        IEnumerable<DbParameter>? parameters = default);
}
