/*
 * Carries four counts across all clusters: clusters, events, unique texts and named clusters.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record ClusterKpiDto(
    int TotalClusters,
    int TotalEvents,
    int TotalUniqueTexts,
    int NamedClusters);
