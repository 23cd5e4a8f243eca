/*
 * Asks the registered license-availability service which of the given business processes are
 * blocked, passing a one-item list, and returns the fixed refusal text when this process is among
 * them, or null so the caller may go on.
 */
using Microsoft.Extensions.DependencyInjection;
using WelveLia.AI.Services.BusinessProcesses;

namespace WelveLia.AI.Tools;

internal static class BusinessProcessLicenseToolGuard
{
    public static async Task<string?> CheckAsync(
        IServiceProvider services,
        Guid businessProcessId,
        CancellationToken cancellationToken)
    {
        var availability = services.GetRequiredService<IBusinessProcessLicenseAvailability>();
        var blocked = await availability.GetBlockedAsync([businessProcessId], cancellationToken);

        return blocked.Contains(businessProcessId)
            ? "Лицензия не назначена: бизнес-процесс недоступен"
            : null;
    }
}
