/*
 * Authorization requirement carrying the license type the current user must hold.
 */
using Microsoft.AspNetCore.Authorization;
using QLicenseCore;

namespace WelveLia.Infrastructure.Auth.Policies;

public class LicensedRequirement : IAuthorizationRequirement
{
    public LicensedRequirement(PMLicenseTypes licenseType)
    {
        LicenseType = licenseType;
    }

    public PMLicenseTypes LicenseType { get; }
}
