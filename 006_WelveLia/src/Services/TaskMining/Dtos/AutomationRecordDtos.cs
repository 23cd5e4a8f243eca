/*
 * Immutable positional records that carry recorded automation candidates, their captured events, a
 * draft series title and description, and preview points and nodes; because they are records, two
 * instances are equal when all their listed fields are equal.
 */
using System;

namespace WelveLia.Services.TaskMining.Dtos;

public sealed record AutomationCandidateRecordDto(
    int RecordId,
    int SeriesId,
    string SeriesTitle,
    string RecorderName,
    DateTime StartTime,
    DateTime EndTime,
    int EventsCount,
    int HiddenEventsCount);

public sealed record TaskRecordSeriesDraftDto(
    string Title,
    string Description);

public sealed record AutomationCandidateEventDto(
    int EventId,
    DateTime EventTime,
    string ProcessName,
    string WindowTitle,
    string ControlType,
    string ControlContent,
    Guid? ScreenshotId,
    bool IsHidden);

public record PreviewPointDto(double X, double Y, int Index);

/// <summary>
/// Only the colour, font size and dashed-border fields are nullable, so a node may leave its
/// styling unset while every other field is declared non-nullable.
/// </summary>
public record PreviewNodeDto(
    Guid Id,
    string Type,
    string Label,
    double X,
    double Y,
    double Width,
    double Height,
    string? FillColor,
    string? BorderColor,
    string? TextColor,
    int? FontSize,
    bool? BorderDashed);
