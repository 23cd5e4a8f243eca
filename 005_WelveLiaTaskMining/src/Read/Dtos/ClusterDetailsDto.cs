/*
 * Bundles a cluster's header, one page of its event texts and the operations that use it.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record ClusterDetailsDto(
    ClusterListItemDto Header,
    PagedResultDto<ClusterEventTextItemDto> Events,
    IReadOnlyList<ClusterUsageDto> UsedInOperations);
