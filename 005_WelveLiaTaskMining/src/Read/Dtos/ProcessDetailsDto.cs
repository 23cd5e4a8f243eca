/*
 * Immutable record bundling a process list header with read-only lists of variant sequences,
 * example string lists, performers and per-day counts.
 */
using System.Collections.Generic;

namespace WelveLia.TaskMining.Read.Dtos;

public record ProcessDetailsDto(
    ProcessListItemDto Header,
    IReadOnlyList<VariantSequenceDto> VariantSequences,
    IReadOnlyList<IReadOnlyList<string>> Examples,
    IReadOnlyList<PerformerDto> Performers,
    IReadOnlyList<DayCountDto> OccurrencesByDay);
