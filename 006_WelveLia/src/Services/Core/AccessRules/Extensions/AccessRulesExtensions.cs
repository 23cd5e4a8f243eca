/*
 * Builds readable change records (DifferenceDto) for an access rule, its user-selection filters,
 * its permissions and its resources. Each overload compares a current state with an optional
 * previous one. A missing previous state is treated as a creation, so current items come back as
 * Added. Otherwise each overload uses its own matching rule: field by field, position by position,
 * by permission key, or by resource identity. Humanize turns one filter into the sentence the
 * filter overload reports, so an unsupported filter type or operator also throws from there.
 */
using System.Numerics;
using WelveLia.Common.Dtos;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Models;

namespace WelveLia.Services.Core.AccessRules.Extensions;

public static class AccessRulesExtensions
{
    /// <summary>
    /// Compares the three audited fields. With no previous rule it reports a creation, leaves
    /// Description out when it is null or whitespace, and renders Enable through bool.ToString as
    /// "True" or "False".
    /// </summary>
    public static IReadOnlyCollection<DifferenceDto> ComputeDifferences(this AccessRule current,
        AccessRule? previous = null)
    {
        ArgumentNullException.ThrowIfNull(current);
        var differenceDtos = new List<DifferenceDto>();
        if (previous is null)
        {
            differenceDtos.Add(DifferenceDto.Added(nameof(AccessRule.Name), current.Name));
            if (!string.IsNullOrWhiteSpace(current.Description))
            {
                differenceDtos.Add(DifferenceDto.Added(nameof(AccessRule.Description), current.Description));
            }
            differenceDtos.Add(DifferenceDto.Added(nameof(AccessRule.Enable), current.Enable.ToString()));
            return differenceDtos;
        }

        if (previous.Name != current.Name)
        {
            differenceDtos.Add(DifferenceDto.Modified(nameof(AccessRule.Name), previous.Name, current.Name));
        }

        // A null description on either side is shown as "-", so clearing a description of "x"
        // gives Modified "x" → "-". Null against an empty string still counts as a change and
        // shows "-" → "".
        if (previous.Description != current.Description)
        {
            differenceDtos.Add(DifferenceDto.Modified(nameof(AccessRule.Description), previous.Description ?? "-",
                current.Description ?? "-"));
        }

        if (previous.Enable != current.Enable)
        {
            differenceDtos.Add(DifferenceDto.Modified(nameof(AccessRule.Enable), previous.Enable.ToString(),
                current.Enable.ToString()));
        }

        return differenceDtos;
    }

    /// <summary>
    /// Treats the filter list as one unit: any change gives a single Modified entry whose before
    /// and after values are the whole lists, humanized and joined with " AND ". A null or empty
    /// previous list is reported as Added, and when the current list is also empty that value is an
    /// empty string.
    /// </summary>
    public static IReadOnlyCollection<DifferenceDto> ComputeDifferences(
        this IReadOnlyCollection<PolicyFilter> currentPolicyFilters,
        IReadOnlyCollection<PolicyFilter>? previousPolicyFilters = null)
    {
        ArgumentNullException.ThrowIfNull(currentPolicyFilters);
        if (previousPolicyFilters is null || previousPolicyFilters.IsEmpty())
        {
            return
            [
                DifferenceDto.Added("Selection of users", 
                    string.Join(" AND ", currentPolicyFilters.Select(p => p.Humanize())))
            ];
        }

        var differenceDtos = new List<DifferenceDto>();
        // Different counts already decide the result, and the loop then breaks on its first pass.
        var different = currentPolicyFilters.Count != previousPolicyFilters.Count;
        var max = Math.Max(currentPolicyFilters.Count, previousPolicyFilters.Count);
        // Comparison is by position, so the same filters in another order count as a change. Once
        // a pair differs the flag stays true, because the next pass breaks before assigning it
        // again.
        for (int i = 0; i < max; i++)
        {
            if (different) break;
            var firstPolicyFilter = previousPolicyFilters.Count > i ? previousPolicyFilters.ElementAt(i) : null;
            var secondPolicyFilter = currentPolicyFilters.Count > i ? currentPolicyFilters.ElementAt(i) : null;
            if (firstPolicyFilter is null)
            {
                different = true;
                continue;
            }

            if (secondPolicyFilter is null)
            {
                different = true;
                continue;
            }
            // Operators without their own branch here, such as IsEmpty and IsNotEmpty, count as
            // equal once Operator and Type match. For Equals and NotEquals the ID lists are joined
            // with ":" and compared as text, so ["a","b"] and ["b","a"] differ.
            different = firstPolicyFilter.Operator != secondPolicyFilter.Operator
                    || firstPolicyFilter.Type != secondPolicyFilter.Type
                    || firstPolicyFilter.Operator switch
                    {
                        PolicyFilterOperator.Contains => firstPolicyFilter.Contains != secondPolicyFilter.Contains,
                        PolicyFilterOperator.NotContains => firstPolicyFilter.NotContains != secondPolicyFilter.NotContains,
                        PolicyFilterOperator.StartsWith => firstPolicyFilter.StartsWith != secondPolicyFilter.StartsWith,
                        PolicyFilterOperator.NotStartsWith => firstPolicyFilter.NotStartsWith !=
                                                              secondPolicyFilter.NotStartsWith,
                        PolicyFilterOperator.EndsWith => firstPolicyFilter.EndsWith != secondPolicyFilter.EndsWith,
                        PolicyFilterOperator.NotEndsWith => firstPolicyFilter.NotEndsWith !=
                                                            secondPolicyFilter.NotEndsWith,
                        PolicyFilterOperator.Equals => string.Join(":", firstPolicyFilter.Equal) !=
                                                      string.Join(":", secondPolicyFilter.Equal),
                        PolicyFilterOperator.NotEquals => string.Join(":", firstPolicyFilter.NotEqual) !=
                                                         string.Join(":", secondPolicyFilter.NotEqual),
                        _ => false
                    };
        }

        if (different)
        {
            return
            [
                DifferenceDto.Modified("Selection of users",
                    string.Join(" AND ", previousPolicyFilters.Select(p => p.Humanize())),
                    string.Join(" AND ", currentPolicyFilters.Select(p => p.Humanize())))
            ];
        }
        
        return Array.Empty<DifferenceDto>();
    }

    /// <summary>
    /// Compares permissions by PermissionKey only, as a set difference, and never produces a
    /// Modified entry. For example, previous {A, B} and current {B, C} give Removed A followed by
    /// Added C. A null previous marks each current key Added, while an empty previous takes the
    /// general path with the same outcome.
    /// </summary>
    public static IReadOnlyCollection<DifferenceDto> ComputeDifferences(
        this IReadOnlyCollection<AccessRulePermission> currentPermissions,
        IReadOnlyCollection<AccessRulePermission>? previousPermissions = null)
    {
        ArgumentNullException.ThrowIfNull(currentPermissions);

        if (previousPermissions is null)
        {
            return currentPermissions
                .Select((p, i) => DifferenceDto.Added("Permissions", p.PermissionKey))
                .ToArray();
        }

        // Normalize to keys for reliable comparison
        var previousPermissionKeys = previousPermissions.Select(p => p.PermissionKey).ToArray();
        var currentPermissionKeys = currentPermissions.Select(p => p.PermissionKey).ToArray();

        // Items in previous but not in current -> Removed
        var removed = previousPermissionKeys
            .Where(p => !currentPermissionKeys.Contains(p))
            .Select(p => DifferenceDto.Removed("Permissions", p));

        // Items in current but not in previous -> Added
        var added = currentPermissionKeys
            .Where(p => !previousPermissionKeys.Contains(p))
            .Select(p => DifferenceDto.Added("Permissions", p));

        // Union of removed and added (both as DifferenceDto)
        return removed.Union(added).ToArray();

    }

    /// <summary>
    /// Identifies a resource by ResourceId plus AccessRuleResourceType, and reports it with
    /// ResourceId as the field and the role text as the value. Results come in the order Added,
    /// Modified, Removed. For example, previous {r1 role A, r2 role B} and current {r1 role B, r3
    /// role A} give Added r3 "A", Modified r1 "A" → "B", and Removed r2 "B".
    /// </summary>
    public static IReadOnlyCollection<DifferenceDto> ComputeDifferences(
        this IReadOnlyCollection<AccessRuleResource> currentResources,
        IReadOnlyCollection<AccessRuleResource>? previousResources = null)
    {
        if (previousResources is null || previousResources.IsEmpty())
        {
            return currentResources.Select(p=>DifferenceDto.Added(p.ResourceId, p.Role.ToString())).ToArray();
        }
        
        // Берём только те ресурсы, что есть в обоих наборах (совпадают по ResourceId + AccessRuleResourceType)
        var intersections = currentResources
            .Where(p => previousResources.Any(o => o.ResourceId == p.ResourceId &&
                                                   o.AccessRuleResourceType == p.AccessRuleResourceType))
            .ToArray();
        
        // Current resources with no match in the previous set are new.
        var rl = currentResources
            .Where(p => !intersections.Any(x => x.ResourceId == p.ResourceId
                                                && x.AccessRuleResourceType == p.AccessRuleResourceType))
            .Select(p => DifferenceDto.Added(p.ResourceId, p.Role.ToString()))
            .ToList();
        
        // Список пересекающихся ресурсов: проверяем только изменение роли (Removed/Added не дублируем)
        foreach (var currentResource in intersections)
        {
            // First cannot fail here, because each intersection entry was picked by this same
            // predicate against previousResources.
            var previousResource = previousResources.First(p =>
                    currentResource.ResourceId == p.ResourceId &&
                    currentResource.AccessRuleResourceType == p.AccessRuleResourceType); 
            if (currentResource.Role != previousResource.Role)
            {
                rl.Add(
                    DifferenceDto.Modified(
                        currentResource.ResourceId,
                        previousResource.Role.ToString(),
                        currentResource.Role.ToString())
                );
            }
        }

        // Удалённые ресурсы: присутствуют в предыдущем наборе, но не пересекаются с текущим
        return rl.Union(previousResources
            .Where(p => !intersections.Any(x => x.ResourceId == p.ResourceId
                                                && x.AccessRuleResourceType == p.AccessRuleResourceType)).Select(p =>
                DifferenceDto.Removed(p.ResourceId, p.Role.ToString()))).ToArray();
    }

    /// <summary>
    /// Builds "subject operator value". For example, a Role filter with StartsWith "adm" gives User
    /// role starts with “adm”, and a User filter with Equals ["a","b"] gives User IDs is “a, b”. An
    /// unknown type or operator throws NotImplementedException.
    /// </summary>
    public static string Humanize(this PolicyFilter policyFilter)
    {
        ArgumentNullException.ThrowIfNull(policyFilter);

        // For a User filter, Equals and NotEquals work on user IDs and the other operators on the
        // user name, hence the two labels.
        var subject = policyFilter.Type switch
        {
            PolicyFilterType.User => policyFilter.Operator is PolicyFilterOperator.Equals or PolicyFilterOperator.NotEquals ? "User" : "User name",
            PolicyFilterType.Role => "User role",
            PolicyFilterType.Group => "User group",
            _ => throw new NotImplementedException($"Policy filter type {policyFilter.Type} is not implemented")
        };

        var operatorText = policyFilter.Operator switch
        {
            PolicyFilterOperator.Contains => "is contains",
            PolicyFilterOperator.NotContains => "is not contains",
            PolicyFilterOperator.StartsWith => "starts with",
            PolicyFilterOperator.NotStartsWith => "not starts with",
            PolicyFilterOperator.EndsWith => "ends with",
            PolicyFilterOperator.NotEndsWith => "not ends with",
            PolicyFilterOperator.Equals => "IDs is",
            PolicyFilterOperator.NotEquals => "IDs not is",
            PolicyFilterOperator.IsEmpty => "is empty",
            PolicyFilterOperator.IsNotEmpty => "is not empty", 
            _ => throw new NotImplementedException($"Policy filter operator {policyFilter.Operator} is not implemented")
        };

        // A null or empty value prints as “-” inside the typographic quotes.
        string FormatValue(string value) => $"“{(string.IsNullOrEmpty(value) ? "-" : value)}”";

        // IsEmpty and IsNotEmpty take no value, so their sentence ends with the operator text and
        // a trailing space.
        var value = policyFilter.Operator switch
        {
            PolicyFilterOperator.Contains => FormatValue(policyFilter.Contains),
            PolicyFilterOperator.NotContains => FormatValue(policyFilter.NotContains),
            PolicyFilterOperator.Equals => FormatValue(string.Join(", ", policyFilter.Equal)),
            PolicyFilterOperator.NotEquals => FormatValue(string.Join(", ", policyFilter.NotEqual)),
            PolicyFilterOperator.EndsWith => FormatValue(policyFilter.EndsWith),
            PolicyFilterOperator.NotEndsWith => FormatValue(policyFilter.NotEndsWith),
            PolicyFilterOperator.StartsWith => FormatValue(policyFilter.StartsWith),
            PolicyFilterOperator.NotStartsWith => FormatValue(policyFilter.NotStartsWith),
            _ => string.Empty
        };

        return $"{subject} {operatorText} {value}";
    }
}
