/*
 * Describes one search row that links an Id to a map item and an org-structure unit.
 */
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.ViewModels.Allocation;

public record AllocationSearchRowDto(Guid Id, AllocatedMapItemDto Map, OrgStructurePropertyDto OrgUnit);
