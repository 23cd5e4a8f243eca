/*
 * String constants naming claim types for groups, required password change, permissions, Active
 * Directory authentication and Active Directory group hierarchy.
 */
using System.Security.Claims;

namespace WelveLia.UserAuth;

public static class PSClaims
{
    public const string GROUPS_TYPE = "Groups";
    public const string PASSWORD_CHANGE_REQUIRED_TYPE = "PasswordChangeRequired";
    public const string Permission = "permission";
    public const string ACTIVE_DIRECTORY_AUTH_TYPE = "ActiveDirectoryAuthentication";
    public const string ACTIVE_DIRECTORY_GROUP_HIERARCHY_TYPE = "ActiveDirectoryGroupHierarchy";

}
