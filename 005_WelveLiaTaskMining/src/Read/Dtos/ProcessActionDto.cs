/*
 * One action's cluster local id, name, time-share percent and mute flag.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record ProcessActionDto(
    int    ClusterLocalId,
    string Name,
    double TimeSharePercent,
    bool   IsMute);
