/*
 * Resolves authorization policies by name, letting the framework's default provider answer first.
 * Unregistered names starting with "permission" get a policy that only requires an authenticated
 * user. The two licence policy names get a licence requirement.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using WelveLia.Infrastructure.Auth.Licence;
using QLicenseCore;
using System;
using System.Threading.Tasks;

namespace WelveLia.Infrastructure.Auth.Policies;

public class PermissionPolicyProvider : IAuthorizationPolicyProvider
{
    public DefaultAuthorizationPolicyProvider FallbackPolicyProvider { get; }

    public PermissionPolicyProvider(IOptions<AuthorizationOptions> options)
    {
        FallbackPolicyProvider = new DefaultAuthorizationPolicyProvider(options);
    }

    public Task<AuthorizationPolicy> GetDefaultPolicyAsync() => FallbackPolicyProvider.GetDefaultPolicyAsync();

    public async Task<AuthorizationPolicy> GetPolicyAsync(string policyName)
    {
        if (string.IsNullOrWhiteSpace(policyName))
        {
            return await FallbackPolicyProvider.GetPolicyAsync(policyName);
        }

        // Registered policies take precedence, so a registered policy whose name starts with
        // "permission" is returned as registered.
        var policy = await FallbackPolicyProvider.GetPolicyAsync(policyName);

        if (policy is not null)
        {
            return policy;
        }

        var policyBuilder = new AuthorizationPolicyBuilder();

        // Case-insensitive prefix match: for example, "Permissions.Read" matches and needs only an
        // authenticated user.
        if (policyName.StartsWith("permission", StringComparison.OrdinalIgnoreCase))
        {
            policyBuilder.RequireAuthenticatedUser();
            return policyBuilder.Build();
        }

        AddRequirements(policyName, policyBuilder);

        return policyBuilder.Build();
    }

    private static void AddRequirements(string policyName, AuthorizationPolicyBuilder policy)
    {
        if (policyName == BaseLicensedResource.POLICY || policyName == ProLicensedResource.POLICY)
        {
            // Maps the base licence policy to LicensedForEdit and the pro policy to Professional;
            // the guard above leaves the default arm unreached.
            var pmLicenseType = policyName switch
            {
                BaseLicensedResource.POLICY => PMLicenseTypes.LicensedForEdit,
                ProLicensedResource.POLICY => PMLicenseTypes.Professional,
                _ => throw new NotImplementedException($"PMLicenseTypes for {policyName} is not implemented"),
            };

            policy.AddRequirements(new LicensedRequirement(pmLicenseType));
        }
    }

    public Task<AuthorizationPolicy> GetFallbackPolicyAsync()
    {
        // Returning null means no fallback policy is applied to endpoints without authorization
        // metadata.
        return Task.FromResult<AuthorizationPolicy>(null!);
    }
}
