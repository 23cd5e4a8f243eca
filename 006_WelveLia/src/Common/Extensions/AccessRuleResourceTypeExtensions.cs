using WelveLia.Shared.Enums;
using QLicenseCore;

namespace WelveLia.Common.Extensions;

public static class AccessRuleResourceTypeExtensions
{
    /// <summary>
    /// Checks whether the enum is the subscribed to the license type.
    /// </summary>
    /// <param name="resourceType"></param>
    /// <param name="licenseType"></param>
    /// <returns>True if the enum is supported.</returns>
    public static bool IsSupportByLicense(this AccessRuleResourceType resourceType, PMLicenseTypes licenseType)
    {
        // The Free tier accepts every resource type; every other tier accepts only Script, DataSet
        // and DiagramV1.
        if (licenseType == PMLicenseTypes.Free)
        {
            return true;
        }
        
        return resourceType is
            AccessRuleResourceType.Script or
            AccessRuleResourceType.DataSet or
            AccessRuleResourceType.DiagramV1;
    }
    
    /// <summary>
    /// Checks whether the enum is NOT the subscribed to the license type.
    /// </summary>
    /// <param name="resourceType"></param>
    /// <param name="licenseType"></param>
    /// <returns>True if the enum isn't supported.</returns>
    public static bool NotSupportByLicense(this AccessRuleResourceType resourceType, PMLicenseTypes licenseType)
    {
        // Exact negation of IsSupportByLicense, so both always agree for the same inputs.
        return !IsSupportByLicense(resourceType, licenseType);
    }
}
