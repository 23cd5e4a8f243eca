using QLicenseCore;
using QLicenseCore.Entities.Impl;
using Xunit;

namespace WelveLia.Tests.Domain;

public class LicenseStandInTests
{
    [Fact]
    public void The_licence_stand_in_refuses_any_licence()
    {
        var keys = new Dictionary<Type, byte[]> { { typeof(PSUserLicense), [1, 2, 3] } };

        var info = LicenseHandler.ParseLicenseFromBASE64String(keys, Convert.ToBase64String("licence"u8.ToArray()), "uid", null);

        Assert.DoesNotContain(info.Status, new[] { LicenseStatus.Ok, LicenseStatus.Valid, LicenseStatus.Active });
        Assert.False(string.IsNullOrEmpty(info.ValidationMsg));
        Assert.Null(info.Entity);
    }
}
