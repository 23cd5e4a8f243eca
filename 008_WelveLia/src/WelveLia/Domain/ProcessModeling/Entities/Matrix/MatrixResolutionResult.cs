/*
 * Builds a matrix result from records by collecting their distinct row and column values, each
 * sorted for display.
 */
using System.Globalization;

namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public sealed record MatrixResolutionResult(
    IReadOnlyList<string> RowValues,
    IReadOnlyList<string> ColumnValues,
    IReadOnlyList<MatrixRecord> Records)
{
  /// <summary>
  /// Comparison uses Russian culture rules and is case-sensitive, because ignoreCase is false.
  /// </summary>
  private static readonly StringComparer AlphabeticalComparer =
      StringComparer.Create(CultureInfo.GetCultureInfo("ru-RU"), false);

  public static MatrixResolutionResult FromRecords(IReadOnlyList<MatrixRecord> records)
  {
    // Null row values are dropped before Distinct, so records without a row add no header.
    var rows = records
      .Select(r => r.RowValue)
      .Where(value => value != null)
      .Select(value => value!)
      .Distinct()
      .OrderBy(value => value, AlphabeticalComparer)
      .ToList();

        // Column values are not filtered, so a null stays in the list and sorts before every
        // string. Distinct uses ordinal equality; only the ordering follows the culture rules.
        var columns = records
            .Select(r => r.ColumnValue)
            .Distinct()
            .OrderBy(value => value, AlphabeticalComparer)
            .ToList();

    return new MatrixResolutionResult(rows, columns, records);
  }
}
