/*
 * Immutable record pairing a cluster id with its cluster name.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record OperationStepDto(int ClusterId, string ClusterName);
