/*
 * Builds an Excel workbook of current schedules and absences for the recorders matched by a filter
 * and returns it as bytes. Selection and mapping reuse GetRecordersWithSchedules. Each recorder
 * and its linked monitors are flattened into rows, times are formatted with the caller's UTC
 * offset, and an export audit entry is written once the file exists.
 */
using System.Collections.ObjectModel;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Models.Audit;
using WelveLia.Export.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Helpers;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService
{
    public async Task<byte[]> ExportSchedules(
        TaskRecorderFilter filter,
        CancellationToken ct = default)
    {
        // A fresh filter is built from the caller's values. A null filter yields an empty one, so
        // every recorder is exported.
        var exportFilter = filter != null
            ? new TaskRecorderFilter
            {
                SearchString = filter.SearchString,
                Department = filter.Department,
                Position = filter.Position,
                AbsenceFrom = filter.AbsenceFrom,
                AbsenceTo = filter.AbsenceTo,
                SortField = filter.SortField,
                SortOrder = filter.SortOrder,
                TimeZones = filter.TimeZones,
                WorkTimes = filter.WorkTimes,
                BreakTimes = filter.BreakTimes,
                WeekendDays = filter.WeekendDays
            }
            : new TaskRecorderFilter();
        
        var recorders = await GetRecordersWithSchedules(exportFilter, ct);

        // Each recorder's row is followed directly by its linked monitors' rows; a null
        // LinkedMonitors list adds nothing.
        var allRows = recorders.Recorders
            .SelectMany(r => new[] { r }.Concat(r.LinkedMonitors ?? new()))
            .ToList();
        
        var headers = new List<ExcelSheetTableHeaderDto>
        {
            new("Название монитора", CellValues.String),
            new("Департамент", CellValues.String),
            new("Должность", CellValues.String),
            new("Начало работы", CellValues.String),
            new("Конец работы", CellValues.String),
            new("Начало обеда", CellValues.String),
            new("Конец обеда", CellValues.String),
            new("Выходные дни", CellValues.String),
            new("Отпуск", CellValues.String),
            new("Прочие отсутствия", CellValues.String),
        };

        // Offset in minutes passed to the time formatting. It is read from the original filter and
        // is 0 when the filter is null.
        int utcOffset = filter?.UtcOffsetMinutes ?? 0;

        // Cell order must match the ten headers above. Null text fields become empty strings.
        var objects = allRows
            .Select(r => (ICollection<object>)new Collection<object>
            {
                r.Name ?? "",
                r.Department ?? "",
                r.Position ?? "",
                ScheduleTimeHelper.FormatTimeForExport(r.WorkStart, utcOffset),
                ScheduleTimeHelper.FormatTimeForExport(r.WorkEnd, utcOffset),
                ScheduleTimeHelper.FormatTimeForExport(r.BreakStart, utcOffset),
                ScheduleTimeHelper.FormatTimeForExport(r.BreakEnd, utcOffset),
                ScheduleTimeHelper.FormatWeekends(r.WeekendDays),
                ScheduleTimeHelper.FormatAbsences(r.Vacations, true),
                ScheduleTimeHelper.FormatAbsences(r.OtherAbsences, false)
            })
            .ToList();
        
        var sheetData = new ExcelSheetDataDto("Рабочее время", headers, objects);

        var file = await new ExcelFromTemplateExport().GetExportFileByteArray(sheetData);
        
        // The audit count is allRows.Count, so linked monitors are counted alongside their
        // parents.
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
        {
            Action = LoggableAction.Export,
            ActionResult = AuditOperationResult.Success,
            Resource = "Расписание монитора задач",
            Message = $"Выгрузка расписания мониторов в Excel. Выгружено записей: {allRows.Count}",
            Payload = new { OperationObjectName = "Экспорт рабочего времени мониторов" }
        }, ct);

        return file;
    }
}
