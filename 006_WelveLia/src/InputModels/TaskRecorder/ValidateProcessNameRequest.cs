/*
 * Process name and search option to validate; the other parameters are optional and default to
 * false or null.
 */
namespace WelveLia.InputModels.TaskRecorder;

using WelveLia.Domain.TaskRecorder.Enums;

public record ValidateProcessNameRequest(
    string ProcessName,
    ProgramsSearchOptionsType ProgramSearchOption,
    bool IsUrl = false,
    string OriginalProcessName = null,
    int? ProgramId = null,
    bool IsNewFromEvents = false);
