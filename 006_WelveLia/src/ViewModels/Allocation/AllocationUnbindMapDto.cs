/*
 * The "unbind" action, which names a single allocation entry by its Guid.
 */
using System;

namespace WelveLia.ViewModels.Allocation;

public record AllocationUnbindMapDto(Guid AllocationEntryId) : AllocationActionDto;
