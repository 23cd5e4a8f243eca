/*
 * Record holding only a name string, with no local id.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record ClusterOrphanDto(string Name);
