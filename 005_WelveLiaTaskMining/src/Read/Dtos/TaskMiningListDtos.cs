/*
 * Immutable records that shape task-mining list results: process items, process themes, performers
 * and per-date counts. A process item can carry an optional theme id and name.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.TaskMining.Read.Dtos;

/// <summary>
/// ThemeLocalId and ThemeName default to null, so construction sites may leave them out.
/// </summary>
public record ProcessListItemDto(
    int LocalId,
    string Name,
    string ObjectType,
    int AutomationPotential,
    int Support,
    int DistinctDays,
    double Coherence,
    double AvgLen,
    int CoreSize,
    IReadOnlyList<string> Flow,
    int PerformersCount,
    IReadOnlyList<string> PerformerNames,
    double AvgDurationS,
    int? ThemeLocalId = null,
    string? ThemeName = null);

public record ProcessThemeListItemDto(
    int LocalId,
    string Name,
    string ObjectType,
    int AutomationPotential,
    int Support,
    int DistinctDays,
    double Coherence,
    double TotalDurationS,
    int ProcessesCount,
    IReadOnlyList<string> TopOperations);

public record PerformerDto(
    int RecorderId,
    string EmployeeName,
    string? Department,
    int SessionsCount);

/// <summary>
/// DateOnly has no time component, so each count is tied to a whole calendar date.
/// </summary>
public record DayCountDto(
    DateOnly Date,
    int Count);
