/*
 * Milestone kinds recorded under Telemetry, with explicit values one through seven.
 */
namespace WelveLia.Domain.Core.Telemetry.Entities;

public enum TtvMilestoneType
{
    ReferenceModelAttached = 1,
    StudioDiagramCreated = 2,
    RegulationExported = 3,
    BusinessProcessRegistryExported = 4,
    FirstOperationMarked = 5,
    RpaDasExported = 6,
    WorkdayPhotoViewed = 7
}
