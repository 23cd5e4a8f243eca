/*
 * Reads process names from the ClickHouse ActivityEvents table through Dapper, creating a
 * connection from ClickhouseConnectionFactory for each call and disposing it when the call
 * returns. Two methods page through names, one ordered by event count and one filtered by
 * substring. The other two return distinct department and name rows, joined through TaskRecorders,
 * for export or for classification.
 */
using System.Data.Common;
using Dapper;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Infrastructure.Clickhouse.Repositories.Impl;

public class WorkingProgramsRepository : IWorkingProgramsRepository
{
    private readonly ClickhouseConnectionFactory _clickhouseConnectionFactory;

    public WorkingProgramsRepository(ClickhouseConnectionFactory clickhouseConnectionFactory)
    {
        _clickhouseConnectionFactory = clickhouseConnectionFactory;
    }
    
    public async Task<IEnumerable<string>> GetUniqueProcessNamesFromEvents(int page, int pageSize)
    {
        await using var connection = _clickhouseConnectionFactory.CreateConnection();
        {
            // Pages are 1-based: page 3 with pageSize 20 gives offset 40, and page 0 gives a
            // negative offset.
            var offset = (page - 1) * pageSize;
            
            // The inner query counts events per name and orders by that count in descending order,
            // so page 1 holds the most frequent names. The outer select keeps only the name
            // column.
            const string sql = @"    SELECT 
        ProcessName
    FROM (
        SELECT DISTINCT
            ProcessName,
            count() as Count
        FROM ActivityEvents
        WHERE (ProcessName IS NOT NULL) AND notEmpty(ProcessName)
        GROUP BY ProcessName
        ORDER BY Count DESC
        LIMIT @pageSize OFFSET @offset
    );";
    
            return await connection.QueryAsync<string>(sql, new { pageSize, offset });
        }
    }
    
    public async Task<IEnumerable<string>> SearchProcessNamesFromActivityEventsAsync(string key, int page, int pageSize)
    {
        await using var connection = _clickhouseConnectionFactory.CreateConnection();
        {
            var offset = (page - 1) * pageSize;

            const string sql = @"SELECT DISTINCT
    ProcessName
FROM (
    SELECT
        ProcessName
    FROM ActivityEvents
    WHERE ProcessName ILIKE @Key
)
ORDER BY ProcessName
LIMIT @PageSize OFFSET @Offset";
            // The key is wrapped in % wildcards so that ILIKE matches it anywhere in the name,
            // ignoring case. Any % or _ inside the key also act as wildcards.
            var result = await connection.QueryAsync<string>(sql, new 
            {
                Key = "%" + key + "%",
                PageSize = pageSize,
                Offset = offset
            });

            return result;
        }
    }
    
    public async Task<IReadOnlyList<ProgramFromEvents>> GetProcessNamesForExport(bool includeUrls)
    {
        await using var connection = _clickhouseConnectionFactory.CreateConnection();

        // splitByChar('?', …)[1] keeps the text before the first '?', because ClickHouse arrays
        // are 1-based, so "app?x=1" becomes "app".
        const string WITHOUT_URLS = @"SELECT DISTINCT
   tr.Department, splitByChar('?', ev.ProcessName)[1] as ProcessName
   FROM ActivityEvents ev
   JOIN TaskRecorders tr ON ev.TaskRecorderId = tr.Id
   WHERE ev.ProcessName IS NOT NULL AND notEmpty(ev.ProcessName) AND ev.IsBrowser = false";
        
        const string WITH_URLS = @"SELECT DISTINCT
   tr.Department, splitByChar('?', ev.ProcessName)[1] as ProcessName
   FROM ActivityEvents ev
   JOIN TaskRecorders tr ON ev.TaskRecorderId = tr.Id
   WHERE ev.ProcessName IS NOT NULL AND notEmpty(ev.ProcessName)";
        
        // includeUrls only removes the IsBrowser = false filter, so setting it adds browser events
        // to the result.
        var sql = includeUrls ? WITH_URLS : WITHOUT_URLS;
        
        var results = await connection.QueryAsync<ProgramFromEvents>(sql);

        return results.ToList();
    }
    
    /// <summary>
    /// Adds DepartmentId (ClickHouse's TaskRecorders keeps the department by its name alone) and cuts the name at the
    /// first '/', so "site.com/page" becomes "site.com".
    /// Browser events are always included.
    /// </summary>
    public async Task<IReadOnlyList<ProgramFromEvents>> GetProcessNamesForClassification()
    {
        await using var connection = _clickhouseConnectionFactory.CreateConnection();

        // DISTINCT applies to the whole row, so the same name under two departments gives two
        // rows.
        const string sql = @"SELECT DISTINCT
   tr.Department, tr.Department AS DepartmentId, splitByChar('/', ev.ProcessName)[1] as ProcessName
   FROM ActivityEvents ev
   JOIN TaskRecorders tr ON ev.TaskRecorderId = tr.Id
   WHERE ev.ProcessName IS NOT NULL AND notEmpty(ev.ProcessName)";
        
        var results = await connection.QueryAsync<ProgramFromEvents>(sql);

        return results.ToList();
    }
}
