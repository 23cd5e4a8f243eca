/*
 * Action filter that maps each constructor argument, the name of a public static field on
 * AccessRulesConstants.PermissionsKeys, to a permission key, then lets the action run if the user
 * holds any one of those keys. A name that does not resolve to a non-null CreatePermission, or any
 * reflection failure, ends the request with 500 before any access check. If no key is allowed, the
 * response is 403 with a localized message.
 */
using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Constants;

namespace WelveLia.Infrastructure.Auth.ActionFilters
{
	public class ActionAccessByPermissionAttribute : ActionFilterAttribute
	{
		private readonly string[] _permissionFieldNames;

		public ActionAccessByPermissionAttribute(params string[] permissionFieldNames)
		{
			_permissionFieldNames = permissionFieldNames;
		}

		public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
		{
			var user = context.HttpContext.User;
			var localizer = (IStringLocalizer<SharedResource>?)context.HttpContext.RequestServices.GetService(typeof(IStringLocalizer<SharedResource>));
			var accessResourceService = (IAccessEvaluationService?)context.HttpContext.RequestServices.GetService(typeof(IAccessEvaluationService));
			
			string[] permissions = new string[_permissionFieldNames.Length];

			try
			{
				var type = typeof(AccessRulesConstants.PermissionsKeys);
				for (int i = 0; i < _permissionFieldNames.Length; i++)
				{
					var field = type.GetField(_permissionFieldNames[i], BindingFlags.Public | BindingFlags.Static);
					// The field type is compared by full name. A field of any other type leaves
					// its key empty, and the empty-key check below then returns 500.
					if (field != null && field.FieldType.FullName == typeof(Shared.Constants.CreatePermission).FullName)
					{
						Shared.Constants.CreatePermission? permission = (Shared.Constants.CreatePermission?)field.GetValue(null);
						if (permission != null)
						{
							permissions[i] = Shared.Constants.PermissionKeysHelper.GenerateKey(permission);
						}
					}

					if (string.IsNullOrEmpty(permissions[i]))
					{
						context.Result = CreateErrorResult("Internal Server Error: Permission configuration error.");
						return;
					}
				}
			}
			catch (Exception)
			{
				context.Result = CreateErrorResult("Internal Server Error: Permission configuration error.");
				return;
			}

			// The keys are OR-ed: the first allowed key runs the action and the rest are not
			// checked. With no field names at all the loop is empty and the request is refused.
			foreach (var permission in permissions)
			{
				if (await accessResourceService.IsAllowedAction(new UserDto(user), permission))
				{
					await next();
					return;
				}
			}

			// When no localizer is registered, the error message in the body is null.
			context.Result = CreateForbiddenResult(localizer?["AccessDenied"].ToString());
			return;
		}

		private static JsonResult CreateForbiddenResult(string message)
		{
			return new JsonResult(new { error = message }){ StatusCode = StatusCodes.Status403Forbidden };
		}

		private static JsonResult CreateErrorResult(string message)
		{
			return new JsonResult(new { error = message }) { StatusCode = StatusCodes.Status500InternalServerError };
		}
	}
}
