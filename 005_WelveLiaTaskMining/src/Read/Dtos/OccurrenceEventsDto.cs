/*
 * Bundles one trace's ordered event list with its start and end strings.
 */
using System.Collections.Generic;

namespace WelveLia.TaskMining.Read.Dtos;

public record OccurrenceEventsDto(
    int TraceId,
    string StartIso,
    string EndIso,
    IReadOnlyList<OccurrenceEventDto> Events);
