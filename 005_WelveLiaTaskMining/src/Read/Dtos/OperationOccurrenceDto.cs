/*
 * Immutable record of one occurrence: trace, index, date, start and end epochs, duration, and
 * nullable app and target.
 */
using System;

namespace WelveLia.TaskMining.Read.Dtos;

public record OperationOccurrenceDto(
    int TraceId,
    int OccurrenceIndex,
    DateOnly Date,
    long StartEpoch,
    long EndEpoch,
    double DurationS,
    string? App,
    string? Target);
