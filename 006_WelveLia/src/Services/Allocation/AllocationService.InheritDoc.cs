using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.Allocation;

/// <inheritdoc cref="IAllocationService" />
public partial class AllocationService : IAllocationService, IScopedService
{
}
