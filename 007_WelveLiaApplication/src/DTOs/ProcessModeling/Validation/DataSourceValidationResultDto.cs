/*
 * Holds three lists of data-source problems as one result. It counts as valid only when all three
 * lists are empty, and its invalid total adds up their counts.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Validation;

public sealed record DataSourceValidationResultDto
{
    public required List<MissingDataSetDto> MissingDataSets { get; init; }
    public required List<MissingRecordDto>  MissingRecords  { get; init; }
    public required List<ChangedRecordDto>   ChangedRecords { get; init; }

    public bool IsValid =>
        MissingDataSets.Count == 0 &&
        MissingRecords.Count  == 0 &&
        ChangedRecords.Count  == 0;

    public int TotalInvalidCount =>
        MissingDataSets.Count +
        MissingRecords.Count +
        ChangedRecords.Count;

    /// <summary>
    /// Expression-bodied, so each read builds a new instance with its own empty lists, and adding
    /// to one result never alters another.
    /// </summary>
    public static DataSourceValidationResultDto Empty => new()
    {
        MissingDataSets = [],
        MissingRecords  = [],
        ChangedRecords  = []
    };
}
