/*
 * Turns search results over a data set and its joined sets into a display DTO. In an ordinary
 * search, each result row becomes its main-field values plus a column group for each data set.
 * When a join points back to the main set, only depth-1 rows start results, and
 * ProcessRecursiveDepth follows foreign keys through deeper rows to build a chain of main values.
 * Rows are built in parallel into a ConcurrentBag, so the output order is not tied to the input
 * order.
 */
using System.Collections.Concurrent;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Extensions.DataSet;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using DataSetEntity = WelveLia.Domain.ProcessModeling.Entities.DataSets.DataSet;

namespace WelveLia.Application.Mappings.DataSets;

public static class DataSetProfile
{
    public static SearchDataSetRowDto MapSearchDataDto(this SearchDataDto searchData)
    {
        DataSetEntity[] joinDataSets = searchData.JoinDataSets.Where(v => !v.IsAdditionalTable).ToArray();
        // Column names list the main set first and then each non-additional joined set, in the
        // same order as the values built below.
        var result = new SearchDataSetRowDto([searchData.DataSet.Name, ..joinDataSets.Select(v => v.Name)], searchData.DataSet.Id);

        // Если выборка идет по рекурсивной связи - нужно строить иерархию
        var resultData = new ConcurrentBag<SearchDataRowDto>();
        // A join on the main set's own id marks a self-referencing search, which needs the
        // hierarchy walk.
        if (searchData.JoinDataSets.Exists(v => v.Id == searchData.DataSet.Id))
        {
            string pk = searchData.DataSet.Fields.First(f => f.IsPrimaryKey).BuildField();
            string fk = searchData.DataSet.Fields.First(f => f.IsForeignKey).BuildField();
            string main = searchData.DataSet.Fields.First(f => f.IsMain).BuildField();
            int initDepth = 1;
            Parallel.ForEach(searchData.Data.Where(v => v["depth"].ToString() == initDepth.ToString()).ToArray(), row =>
            {
                HashSet<string> fields = [.. searchData.DataSet.Fields.Select(f => f.BuildField())];
                // Recursive rows carry the main set's columns twice, once with the flag set and
                // once without.
                var rowHeaders = new[]
                {
                    new SearchDataResponseDto(row.Where(v => fields.Contains(v.Key)).ToArray(), searchData.DataSet.Id, true),
                    new SearchDataResponseDto(row.Where(v => fields.Contains(v.Key)).ToArray(), searchData.DataSet.Id),
                };

                List<object> rowData = [ row[main] ];
                // The chain starts with this row's main value and continues at depth 2, looking
                // for the row whose pk equals this row's foreign key.
                ProcessRecursiveDepth(pk, fk, main, rowData, initDepth + 1, row[fk]?.ToString(), [..searchData.Data]);

                resultData.Add(new SearchDataRowDto(rowData.ToArray(), rowHeaders));
            });
        }
        else
        {
            Parallel.ForEach(searchData.Data, row =>
            {
                HashSet<string> fields = [.. searchData.DataSet.Fields.Select(f => f.BuildField())];
                // Each non-additional joined set gets a header built from the columns named by
                // BuildField(true), and the main set's header is appended last.
                var rowHeaders = joinDataSets.Select(v => new SearchDataResponseDto(
                    row.Where(j => v.Fields.Select(f => f.BuildField(true)).ToHashSet().Contains(j.Key)).ToArray(), v.Id)
                ).ToList();
                rowHeaders.Add(new SearchDataResponseDto(
                    row.Where(v => fields.Contains(v.Key)).ToArray(), searchData.DataSet.Id, true));

                resultData.Add(new SearchDataRowDto([
                        row[searchData.DataSet.Fields.First(f => f.IsMain).BuildField()],
                        ..joinDataSets.Select(v => row[v.Fields.First(f => f.IsMain).BuildField(true)])
                    ], rowHeaders)
                );
            });
        }

        result.Rows = resultData;

        return result;
    }

    private static List<object> ProcessRecursiveDepth(
        string pk,
        string fk,
        string main,
        List<object> values,
        int currentDepth,
        string? currentFk,
        Dictionary<string, object?>[] data)
    {
        // Example: a depth-2 row whose pk is 7 matches currentFk "7". If that row's fk is null or
        // empty, its main value ends the chain. Otherwise the walk moves on to depth 3. It also
        // ends when no row matches.
        var parentRow = data.FirstOrDefault(v => v["depth"].ToString() == currentDepth.ToString() && currentFk == v[pk]!.ToString());
        if (parentRow == null) return values;

        if (parentRow[fk] is string fkValue && string.IsNullOrEmpty(fkValue) ||
            parentRow[fk] == null)
        {
            values.Add(parentRow[main]!);
            return values;
        }

        values.Add(parentRow[main]!);
        return ProcessRecursiveDepth(pk, fk, main, values, currentDepth + 1, parentRow[fk]!.ToString(), data);
    }
}
