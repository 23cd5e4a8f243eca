/*
 * Checks whether a user holds the org-structure view permission. The permission key is built once
 * per process and reused for each check.
 */
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Shared.Constants;
using WelveLia.Services.Interfaces.Core.Identity.Users;

using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Extensions;

public static class OrgStructureAccessExtensions
{
	private static readonly string OrgStructureViewPermission = 
		PermissionKeysHelper.GenerateKey(AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsViewKey);

	public static async Task<bool> CanViewOrgStructureAsync(
		this IAccessEvaluationService accessEvaluationService,
		UserDto user,
		CancellationToken cancellationToken = default)
	{
		// The filter admits only the view key, so the result either contains it or is empty.
		var permissionKeys = await accessEvaluationService.GetPermissions(
			user,
			permission => permission == OrgStructureViewPermission,
			cancellationToken);

		return permissionKeys.Contains(OrgStructureViewPermission);
	}
}
