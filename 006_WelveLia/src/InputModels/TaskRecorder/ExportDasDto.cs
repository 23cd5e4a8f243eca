/*
 * Export options for one project's reference logs: only ProjectId, ReferenceLogsIds and FileName
 * are marked Required, and the other parameters are optional switches and data.
 */
namespace WelveLia.InputModels.TaskRecorder;

using System.ComponentModel.DataAnnotations;

public record ExportDasDto(
    [property: Required] Guid ProjectId,
    [property: Required] List<Guid> ReferenceLogsIds,
    [property: Required] string FileName,
    Guid? NodeId,
    bool BreakPages,
    bool NumbersInPages,
    bool UseAiFilling,
    string ImageData);
