/*
 * Describes one spreadsheet sheet: its name, typed column headers, row values and optional extra
 * marks.
 */
using DocumentFormat.OpenXml.Spreadsheet;

namespace WelveLia.Export.Excel;

public record ExcelSheetDataDto(
    string Name,
    IReadOnlyCollection<ExcelSheetTableHeaderDto> Headers,
    IReadOnlyCollection<ICollection<object>> Values,
    IReadOnlyDictionary<string, string>? AdditionalMarks = null
);

/// <summary>
/// Each header pairs a column title with an OpenXML CellValues type.
/// </summary>
public record ExcelSheetTableHeaderDto(
    string Title,
    CellValues ValueType
);
