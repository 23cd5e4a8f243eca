/*
 * Turns the errors of an ASP.NET Core Identity result into a list of localized messages.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Infrastructure.Identity
{
    internal static class IdentityResultExtensions
    {
        public static List<string> GetErrors(this IdentityResult result, IStringLocalizer T)
        {
            // Each error's Description serves as the localizer key, and the list keeps the order
            // of Errors.
            return result.Errors.Select(e => T[e.Description].ToString()).ToList();
        }
    }
}
