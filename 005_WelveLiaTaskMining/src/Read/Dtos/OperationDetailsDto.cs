/*
 * An immutable record groups one operation's header row with its related lists.
 */
using System.Collections.Generic;

namespace WelveLia.TaskMining.Read.Dtos
{
    /// <summary>
    /// OccurrencesTotal is a separate count stored beside the Occurrences list.
    /// </summary>
    public record OperationDetailsDto(
        OperationListItemDto Header,
        IReadOnlyList<OperationStepDto> Steps,
        IReadOnlyList<VariantSequenceDto> VariantSequences,
        IReadOnlyList<PerformerDto> Performers,
        IReadOnlyList<OperationOccurrenceDto> Occurrences,
        int OccurrencesTotal,
        IReadOnlyList<OperationStepDto> StepClusters);
}
