/*
 * The "bind" action: an org-structure key, a map id and a decimal value.
 */
using System;

namespace WelveLia.ViewModels.Allocation;

public record AllocationBindMapDto(
    OrgStructureHierarchyKeyDto OrgStructureKey,
    Guid MapId,
    decimal Value) : AllocationActionDto;
