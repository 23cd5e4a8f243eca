/*
 * Immutable value records for candidate step lines and candidate export options.
 */
namespace WelveLia.Services.TaskMining;

/// <summary>
/// A null ScreenshotId means the step line has no screenshot.
/// </summary>
public sealed record CandidateStepLine(string Text, Guid? ScreenshotId);

public sealed record ExportCandidateDasDto(
    Guid CandidateId,
    int RecordId,
    bool UseAiFilling,
    bool BreakPages,
    bool NumbersInPages,
    string ImageData);
