/*
 * Role-resolution methods, from a single match to an ambiguous result.
 */
namespace WelveLia.AI.Services.People;

public enum RoleMethod
{
    Single,
    MapAssignment,
    LearnedAffinity,
    SourceHint,
    Ambiguous
}
