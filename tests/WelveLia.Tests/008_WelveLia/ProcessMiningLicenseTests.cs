using QLicenseCore;
using WelveLia.Domain.Core.Licensing.Entity;
using Xunit;

namespace WelveLia.Tests.Domain;

public class ProcessMiningLicenseTests
{
    [Fact]
    public void A_licence_counts_as_active_only_when_active_in_its_term_and_not_blocked()
    {
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        ProcessMiningLicense License(LicenseStatus status, DateTime? blockedUntil = null) => new()
            { LicenseStatus = status, StartDate = now.AddDays(-1), EndDate = now, BlockedUntil = blockedUntil };

        Assert.True(License(LicenseStatus.Active).IsActive(now));
        Assert.False(License(LicenseStatus.Active).IsActive(now.AddTicks(1)));
        Assert.False(License(LicenseStatus.Tampered).IsActive(now));
        Assert.False(License(LicenseStatus.Active, blockedUntil: now).IsActive(now));
    }
}
