/*
 * Membership helpers over rule lists: one checks a notation name against enabled names, the others
 * test property features for fixed lowercase flags.
 */
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Services.Interfaces
{
    public static class NotationAvailabilityExtensions
    {
        /// <summary>
        /// Only the queried name is lowercased, so entries in the enabled list must already be
        /// lowercase to match; "cascade" matches "Cascade" but not the reverse.
        /// </summary>
        public static bool ContainsNotation(this IEnumerable<string> enabledNotationNames, string notationName) =>
            enabledNotationNames.Contains(notationName.ToLowerInvariant());
    }

    public static class SystemStaticRulesServiceExtensions
    {
        /// <summary>
        /// Each call fetches the property-feature list again and compares with exact case.
        /// </summary>
        public static bool IsCascadeEnabled(this ISystemStaticRulesService rules) => rules.GetPropertyFeatures().Contains("cascade");
        public static bool IsLinkEnabled(this ISystemStaticRulesService rules) => rules.GetPropertyFeatures().Contains("link");
        public static bool IsInheritanceEnabled(this ISystemStaticRulesService rules) => rules.GetPropertyFeatures().Contains("inheritance");
    }
}
