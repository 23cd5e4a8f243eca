/*
 * Sets the FTE Value for the allocation entry with the given AllocationEntryId, as an
 * AllocationActionDto.
 */
namespace WelveLia.ViewModels.Allocation;

public record AllocationUpdateFteDto(Guid AllocationEntryId, decimal Value) : AllocationActionDto;
