/*
 * Combines a skeleton definition with the ordered row inserts that accompany it.
 */
namespace WelveLia.Services.OrgStructure;

using Application.DTOs.OrgStruct;

public sealed record OrgStructureSeedPlan(CreateSkeletonDto Skeleton,
                                          IReadOnlyList<OrgStructureInsert> Inserts);
