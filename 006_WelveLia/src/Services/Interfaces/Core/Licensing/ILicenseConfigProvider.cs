/*
 * Returns the license uid and config object; InvalidateCache discards any cached copy.
 */
using WelveLia.Domain.Core.Licensing.Entity;

namespace WelveLia.Services.Interfaces.Core.Licensing;

public interface ILicenseConfigProvider
{
    string GetLicenseUid();
    PSLicenseConfig GetLicenseConfig();

    void InvalidateCache();
}
