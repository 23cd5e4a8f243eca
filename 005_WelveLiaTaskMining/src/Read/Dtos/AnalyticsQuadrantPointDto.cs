/*
 * One named point with integer complexity and automation potential and a double Fte.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record AnalyticsQuadrantPointDto(
    int    LocalId,
    string Name,
    int    Complexity,
    double Fte,
    int    AutomationPotential);
