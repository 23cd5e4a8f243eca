/*
 * Immutable records for optimization hypotheses: one full hypothesis with its reasoning, next
 * steps, limitations and operations, a list of hypotheses with its run and period, a request to
 * generate hypotheses for an optional department, and a request to update one.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.Services.TaskMining;

/// <summary>Гипотеза по перераспределению одного сквозного сценария.</summary>
public sealed record OptimizationHypothesis(
    Guid Id, int RunId, string Title, string Kind, string Status,
    string Summary,
    IReadOnlyList<string> Reasoning,
    IReadOnlyList<string> NextSteps,
    IReadOnlyList<string> Limitations,
    IReadOnlyList<OptimizationOperation> Operations,
    DateTime CreatedAt, DateTime UpdatedAt,
    string? RejectionReason,
    DateOnly? ImplementationDate,
    double? SavingsPercent,
    DateOnly? PeriodFrom = null,
    DateOnly? PeriodTo = null,
    string? WorkloadDirection = null);

/// <summary>
/// Holds a set of hypotheses together with the run and period they belong to; each of these three
/// may be null.
/// </summary>
public sealed record OptimizationHypothesisList(
    int? RunId, DateOnly? PeriodFrom, DateOnly? PeriodTo,
    IReadOnlyList<OptimizationHypothesis> Items);

/// <summary>Сгенерировать гипотезы.</summary>
public sealed record GenerateOptimizationHypotheses(string? Department);

/// <summary>
/// All four fields are nullable, so a request may carry any subset of status, savings, rejection
/// reason and implementation date.
/// </summary>
public sealed record UpdateOptimizationHypothesis(
    string? Status, double? SavingsPercent, string? RejectionReason, DateOnly? ImplementationDate);
