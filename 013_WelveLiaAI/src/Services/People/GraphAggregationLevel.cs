/*
 * Grain of people-graph nodes: individual people, positions or departments.
 */
namespace WelveLia.AI.Services.People;

public enum GraphAggregationLevel
{
    People,
    Position,
    Department
}
