/*
 * Result of comparing a directory with an import source: sheet rows as string dictionaries, row
 * keys grouped into add, update and remove, rule and type violations, fields not found, and
 * matched versus total column counts.
 */
using WelveLia.Application.DTOs.ProcessModeling.Directories;

namespace WelveLia.InputModels;

public class ResultOfComparingDirAndSourceRequest
{
    public string? SheetName { get; set; }

    public string? DirectoryId { get; set; }

    public IEnumerable<Dictionary<string, string>>? Data { get; set; }

    public IEnumerable<string>? RowKeysToAdd { get; set; }

    public IEnumerable<string>? RowKeysToUpdate { get; set; }

    public IEnumerable<string>? RowKeysToRemove { get; set; }

    public IEnumerable<ViolationRuleDTO>? RulesViolation { get; set; }

    public IEnumerable<ViolationTypeDTO>? TypesViolation { get; set; }

    public IEnumerable<string>? FieldsNotFound { get; set; }

    public int MatchingColumnCount { get; set; }

    public int ColumnCount { get; set; }
}
