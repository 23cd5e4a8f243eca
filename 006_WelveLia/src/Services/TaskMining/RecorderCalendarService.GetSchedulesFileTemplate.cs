/*
 * Produces the blank import workbook: seven headers and one row per recorder holding only its
 * name, leaving hours, weekends and vacations for the user to fill in. The bytes come from the
 * same Excel exporter used for export.
 */
using System.Collections.ObjectModel;
using WelveLia.Export.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService
{
    public async Task<byte[]> GetSchedulesFileTemplate(CancellationToken ct = default)
    {
	    // Holds recorder names in database order, one per template row.
	    var existTimeZones = await _db.TaskRecorders.Select(r => r.Name).ToListAsync(ct);
	    
	    var headers = new List<ExcelSheetTableHeaderDto>
	    {
		    new("Название монитора", CellValues.String),
		    new("Начало работы", CellValues.String),
		    new("Конец работы", CellValues.String),
		    new("Начало обеда", CellValues.String),
		    new("Конец обеда", CellValues.String),
		    new("Выходные дни", CellValues.String),
		    new("Отпуск", CellValues.String),
	    };
	    
	    // Each row has a single cell; the other six columns stay empty.
	    var objects = existTimeZones
		    .Select(n => (ICollection<object>)new Collection<object>() { n })
		    .ToList();
		var sheetData = new ExcelSheetDataDto("Рабочее время (Шаблон)", headers, objects);
	    
	    var file = await new ExcelFromTemplateExport().GetExportFileByteArray(sheetData);

	    return file;
    }
}
