/*
 * Collects one data set's import results: keys of rows to add, update and delete, each row key a
 * list of strings, and the rule violations found. All members are required, so initializers must
 * set them despite the defaults.
 */
using System.Collections.Generic;

namespace WelveLia.Application.DTOs.DataSets;

/// <summary>
/// Контейнер для хранения метрик импорта
/// </summary>
public class DataSetImportMetric
{
    public required string DataSetName { get; init; } = string.Empty;

    public required List<List<string>> RowsKeysToAdd { get; set; } = new();

    public required List<List<string>> RowsKeysToUpdate { get; set; } = new();

    public required List<List<string>> RowsKeysToDelete { get; set; } = new();

    public required List<ViolationRule> RulesViolation { get; set; } = new();
}
