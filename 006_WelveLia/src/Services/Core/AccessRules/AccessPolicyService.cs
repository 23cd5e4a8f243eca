/*
 * Decides which users an access rule covers and whether a given user may reach given resources.
 * CrateUserQuery expands each user into one row per role, and each row carries the user's group
 * claim. ApplyFilters narrows those rows by a rule's policy filters, and a rule covers a user when
 * at least one of that user's rows survives. The check methods load the user's rows and the
 * enabled rules linked to the resources from the database, then evaluate the filters in memory.
 * Filters that need no special handling become compiled expression trees, assembled by
 * GetFilterPredicate from DefineFieldName, DefineMethod, DefineInstanceAndArguments and
 * ShouldBeNegateExpression.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Core.Licensing.Interface;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Models;

namespace WelveLia.Services.Core.AccessRules;

/// <summary>
/// Every query goes through the one injected context. RemoveEqualFiltersByEntityId changes the
/// passed-in rule objects but does not save them.
/// </summary>
public class AccessPolicyService(PSDatabaseContext dbContext) : IAccessPolicyService
{
    private readonly PSDatabaseContext _db = dbContext;

    public async Task<bool> CheckAccessSingleAsync(
        string userId,
        string resourceId,
        CancellationToken cancellationToken = default)
    {
        var userGroupsRoles = await CrateUserQuery()
            .Where(p => p.UserId == userId)
            .ToArrayAsync(cancellationToken);

        // The user query left-joins roles, so an existing user yields at least one row even with
        // no roles. An empty result therefore means no user has this id.
        if (userGroupsRoles.Length == 0)
        {
            throw new NotFoundException("User is not found");
        }

        // Only the filter lists are projected. A rule counts only when it is enabled and linked to
        // resourceId, and if no rule matches, the loop is skipped and the result is false.
        var rules = await _db.AccessRules
            .Where(p => p.Enable && p.ResourceAccesses.Any(o => o.ResourceId == resourceId))
            .Select(p => p.UserFilters)
            .ToArrayAsync(cancellationToken);

        foreach (var policyFilters in rules)
        {
            var allUsers = userGroupsRoles.AsEnumerable();

            // Example: a user with roles R1 and R2 has two rows. A Role Equals [R2] filter keeps
            // the R2 row, so Any() is true and access is granted.
            var users = ApplyFilters(policyFilters, allUsers);

            var hasAccess = users.Any();
            
            if (hasAccess)
            {
                return true;
            }
        }

        return false;
    }

    public async Task<Dictionary<string, bool>> CheckAccessMultipleAsync(
        string userId,
        IReadOnlyCollection<string> resourceIds,
        CancellationToken cancellationToken = default)
    {
        if (resourceIds.Count == 0)
        {
            throw new BusinessValidationException("Resources is empty");
        }

        var userGroupsRoles = await CrateUserQuery()
            .Where(p => p.UserId == userId)
            .ToArrayAsync(cancellationToken);

        if (userGroupsRoles.Length == 0)
        {
            throw new NotFoundException("User is not found");
        }

        // One query loads every enabled rule that touches any requested id, together with that
        // rule's full resource list. Each requested id can then be matched to its rules in memory
        // without more queries.
        var rules = await _db.AccessRules
            .Where(p => p.Enable && p.ResourceAccesses
                .Any(o => resourceIds.Contains(o.ResourceId)))
            .Select(p => new
            {
                p.UserFilters,
                ResourceIds = p.ResourceAccesses
                    .Select(o => o.ResourceId)
                    .ToArray()
            })
            .ToArrayAsync(cancellationToken);

        // A requested id that no rule mentions maps to false. Add throws if resourceIds holds the
        // same id twice.
        var result = new Dictionary<string, bool>(
            capacity: resourceIds.Count
        );

        foreach (var resourceId in resourceIds)
        {
            var policyFiltersForResource = rules
                .Where(p => p.ResourceIds.Contains(resourceId))
                .Select(p => p.UserFilters)
                .ToArray();

            var hasAccess = false;

            foreach (var policyFilters in policyFiltersForResource)
            {
                var allUsers = userGroupsRoles.AsEnumerable();
                var users = ApplyFilters(policyFilters, allUsers);

                hasAccess = users.Any();
                
                if (hasAccess)
                {
                    break;
                }
            }

            result.Add(resourceId, hasAccess);
        }

        return result;
    }

    /// <summary>
    /// Loads rules the same way as CheckAccessMultipleAsync but stops at the first resource the
    /// user can reach; it returns false only after every rule of every id has failed.
    /// </summary>
    public async Task<bool> CheckAccessAnyAsync(
        string userId,
        IReadOnlyCollection<string> resourceIds,
        CancellationToken cancellationToken = default)
    {
        if (resourceIds.Count == 0)
        {
            throw new BusinessValidationException("Resources is empty");
        }

        var userGroupsRoles = await CrateUserQuery()
            .Where(p => p.UserId == userId)
            .ToArrayAsync(cancellationToken);

        if (userGroupsRoles.Length == 0)
        {
            throw new NotFoundException("User is not found");
        }

        var rules = await _db.AccessRules
            .Where(p => p.Enable && p.ResourceAccesses
                .Any(o => resourceIds.Contains(o.ResourceId)))
            .Select(p => new
            {
                p.UserFilters,
                ResourceIds = p.ResourceAccesses
                    .Select(o => o.ResourceId)
                    .ToArray()
            })
            .ToArrayAsync(cancellationToken);

        foreach (var resourceId in resourceIds)
        {
            var policyFiltersForResource = rules
                .Where(p => p.ResourceIds.Contains(resourceId))
                .Select(p => p.UserFilters)
                .ToArray();

            foreach (var policyFilters in policyFiltersForResource)
            {
                var allUsers = userGroupsRoles.AsEnumerable();
                var users = ApplyFilters(policyFilters, allUsers);

                var hasAccess = users.Any();
                
                if (hasAccess)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public async Task<IReadOnlyCollection<string>> GetAvailableResourceIdsAsync(
        string userId,
        AccessRuleResourceType resourceType,
        CancellationToken cancellationToken = default)
    {
        var userGroupsRoles = await CrateUserQuery()
            .Where(p => p.UserId == userId)
            .ToArrayAsync(cancellationToken);

        if (userGroupsRoles.Length == 0)
        {
            throw new NotFoundException("User is not found");
        }

        // Rules are chosen here by resource type alone. Whether each one includes the user is
        // decided in memory in the next step.
        var ruleIdsWhichIncludeUser = await _db.AccessRules
            .AsNoTracking()
            .Where(p => p.Enable
                        && p.ResourceAccesses.Any(o => o.AccessRuleResourceType == resourceType))
            .Select(p => new
            {
                p.Id,
                p.UserFilters
            })
            .ToArrayAsync(cancellationToken);

        // These are rule ids, not resource ids; they select the rule-to-resource links read next.
        var userResourceIds = ruleIdsWhichIncludeUser
            .Where(r => ApplyFilters(r.UserFilters, userGroupsRoles.AsEnumerable()).Any())
            .Select(r => r.Id)
            .ToArray();

        // An id linked to several matching rules appears once per rule.
        var availableResourceIds = await _db.AccessRuleResources
            .AsNoTracking()
            .Where(r => userResourceIds.Contains(r.AccessRuleId))
            .Select(r => r.ResourceId)
            .ToArrayAsync(cancellationToken);

        return availableResourceIds;
    }

    public async Task<List<Guid>> GetAccessRuleIdsByUserIdAsync(string userId,
        CancellationToken cancellationToken = default)
    {
        // A null or empty id returns an empty list without reading the database. An unknown user
        // also ends with an empty list rather than NotFoundException, because no rule's user list
        // contains that id.
        if (string.IsNullOrEmpty(userId))
            return [];
        // All rules are loaded, including disabled ones, because this query has no Enable
        // condition.
        var rules = await _db.AccessRules
            .AsNoTracking()
            .ToListAsync(cancellationToken);

        var userAccessRules = new List<AccessRule>();

        foreach (var rule in rules)
        {
            // Each call reloads every user row, so this loop runs one user query per rule.
            var userIds = await GetUserIdsByAccessRuleAsync(rule, cancellationToken);

            if (userIds.Contains(userId)) userAccessRules.Add(rule);
        }

        return userAccessRules.Select(x => x.Id).ToList();
    }

    public async Task<IReadOnlyCollection<string>> GetUserIdsByAccessRuleAsync(
        AccessRule rule,
        CancellationToken cancellationToken = default)
    {
        // No condition is applied in the database, so the rule's filters are evaluated over every
        // user's rows in memory.
        var allUsers = await CrateUserQuery()
            .ToArrayAsync(cancellationToken);

        var filteredUsers = ApplyFilters(rule.UserFilters, allUsers);

        // Distinct is needed because a user with several roles has several rows, and more than one
        // of them may pass the filters.
        var userIds = filteredUsers
            .Select(x => x.UserId)
            .Distinct()
            .ToList();

        return userIds;
    }

    public async Task<Dictionary<Guid, IReadOnlyCollection<string>>> GetUserIdsByAccessRulesAsync(
        IReadOnlyCollection<AccessRule> rules,
        CancellationToken cancellationToken = default
    )
    {
        if (rules.Count == 0)
        {
            throw new BusinessValidationException("Rules is empty");
        }

        // The user rows are loaded once and shared by every rule. ApplyFilters enumerates the same
        // array again for each rule.
        var usersWithRoles = await CrateUserQuery()
            .ToArrayAsync(cancellationToken);

        var allUsers = usersWithRoles.AsEnumerable();

        var result = new Dictionary<Guid, IReadOnlyCollection<string>>(
            capacity: rules.Count
        );

        foreach (var rule in rules)
        {
            var usersSource = allUsers;

            var filteredUsers = ApplyFilters(rule.UserFilters, usersSource);

            var userIds = filteredUsers
                .Select(x => x.UserId)
                .Distinct()
                .ToArray();

            // Add throws if two of the given rules share an Id.
            result.Add(rule.Id, userIds);
        }

        return result;
    }

    public bool RemoveEqualFiltersByEntityId(
        IReadOnlyCollection<AccessRule> rules,
        PolicyFilterType filterType,
        string entityId,
        out IReadOnlyCollection<AccessRule> rulesToUpdate
    )
    {
        // ToArray fixes the selection before the filters are edited below, so removing the id
        // cannot change which rules are reported.
        rulesToUpdate = rules.Where(p => p.UserFilters
            .Any(
                o => o.Type == filterType && (o.Equal?.Contains(entityId) == true || o.NotEqual?.Contains(entityId) == true)
            )).ToArray();

        foreach (var rule in rulesToUpdate)
        {
            foreach (var filter in rule.UserFilters)
            {
                if (filter.Type == filterType)
                {
                    // A filter may hold only one of its lists (the other is null).
                    if (filter.Equal?.Contains(entityId) == true || filter.NotEqual?.Contains(entityId) == true)
                    {
                        // The id is removed from whichever lists hold it. A rule may have several
                        // filters of this type, and each one is edited.
                        filter.Equal?.Remove(entityId);
                        filter.NotEqual?.Remove(entityId);
                    }
                }
            }
        }

        // Returns true when at least one rule was edited. The edits live only on the passed-in
        // objects.
        return rulesToUpdate.Count > 0
            ? true
            : false;
    }

    /// <summary>
    /// Explicit interface implementation, so it can be called only through IAccessPolicyService.
    /// </summary>
    async Task<IReadOnlyCollection<T>> IAccessPolicyService.GetRulesWhichIncludeUser<T>(
        string userId,
        CancellationToken cancellationToken
    )
    {
        var rules = await _db
            .Set<T>()
            .AsNoTracking()
            .Where(p => p.Enable)
            .ToArrayAsync(cancellationToken);

        // With no enabled rules, it returns before the user query runs.
        if (rules.IsEmpty())
        {
            return [];
        }

        // An unknown user is not rejected here. Its row array is empty, and ApplyFilters over an
        // empty array yields nothing, even for a rule with no filters, so no rules are returned.
        var userGroupsRoles = await CrateUserQuery()
            .Where(p => p.UserId == userId)
            .ToArrayAsync(cancellationToken);

        return rules.Aggregate(new List<T>(), (c, p) =>
        {
            var x = ApplyFilters(p.UserFilters, userGroupsRoles);

            if (x.NotEmpty())
            {
                c.Add(p);
            }

            return c;
        });
    }

    /// <summary>
    /// Builds the query without running it; each caller's ToArrayAsync executes it. A user with no
    /// roles still gets one row, with RoleId null, through DefaultIfEmpty.
    /// </summary>
    public IQueryable<UserRoleGroupDto> CrateUserQuery()
    {
        // Only claims of type "Groups" are joined, and only the first such claim's value is kept.
        // It is a comma-separated string that ApplyFilters splits.
        var userWithGroups = _db.Users
            .GroupJoin(
                _db.UserClaims
                    .Where(p => p.ClaimType == "Groups")
                    .Select(claim => new { claim.UserId, GroupIds = claim.ClaimValue }),
                p => p.Id,
                o => o.UserId,
                (p, o) => new
                {
                    UserId = p.Id,
                    p.UserName,
                    GroupIds = o.Select(x => x.GroupIds).FirstOrDefault()
                }
            );

        // The second join makes one row per user and role, so a user's group string is repeated on
        // each of that user's rows.
        var usersWithRoles = userWithGroups
            .GroupJoin(
                _db.UserRoles,
                p => p.UserId,
                o => o.UserId,
                (p, o) => new
                {
                    p.UserId,
                    p.UserName,
                    p.GroupIds,
                    Roles = o
                })
            .SelectMany(
                p => p.Roles.DefaultIfEmpty(),
                (p, o) => new UserRoleGroupDto
                {
                    UserId = p.UserId,
                    UserName = p.UserName,
                    GroupIds = p.GroupIds,
                    RoleId = o != null ? o.RoleId : null
                });

        return usersWithRoles;
    }

    /// <summary>
    /// Filters are combined with AND within a single row. A user passes a rule when any one of
    /// their rows passes every filter, so a role filter matches if any of the user's roles matches;
    /// a role NotEqual filter is checked against all of the user's roles.
    /// An empty filter list returns every row, so such a rule matches all users. The result is
    /// lazy, and callers that only need Any() stop at the first passing row.
    /// </summary>
    public IEnumerable<UserRoleGroupDto> ApplyFilters(
        IEnumerable<PolicyFilter> filters,
        IEnumerable<UserRoleGroupDto> query
    )
    {
        if (!filters.Any())
        {
            return query;
        }

        // Equals and NotEquals are handled separately because group and role lists need custom
        // checks. Every other operator goes straight to an expression predicate.
        var conditionalFilters = filters
            .Where(f => f.Operator is
                PolicyFilterOperator.Equals or
                PolicyFilterOperator.NotEquals)
            .ToList();

        var whereFilters = filters
            .Except(conditionalFilters)
            .ToList();

        if (conditionalFilters.Count > 0)
        {
            // Building the lookup enumerates the input at once, and it contains only the roles
            // present in that input. Example: rows R1 and R2 with a Role NotEqual [R2] filter: the
            // lookup gives {R1, R2}, R2 matches, and both rows fail, even though the R1 row alone
            // would pass.
            var userRoles = query.ToLookup(p => p.UserId, p => p.RoleId);

            query = conditionalFilters.Aggregate(
                query,
                (current, filter) => current.Where(
                    user =>
                    {
                        // Each row holds one role, so an excluded role must be looked up on all of
                        // the user's rows.
                        if (filter.Type == PolicyFilterType.Role &&
                            filter.Operator == PolicyFilterOperator.NotEquals)
                        {
                            return !userRoles[user.UserId].Any(filter.NotEqual.Contains);
                        }

                        // Example: GroupIds "g1, g2" splits into "g1" and " g2", which trim to g1
                        // and g2. Equals [g2] gives true == true, so the row passes; NotEquals
                        // [g2] gives true == false, so it fails. Rows with a blank group string
                        // fall through to the generic predicate.
                        if (filter.Type == PolicyFilterType.Group &&
                            !string.IsNullOrWhiteSpace(user.GroupIds))
                        {
                            var userGroups =
                                user.GroupIds.Split(',', StringSplitOptions.RemoveEmptyEntries);

                            var filterValues =
                                filter.Operator == PolicyFilterOperator.Equals
                                    ? filter.Equal
                                    : filter.NotEqual;

                            return userGroups.Any(userGroup =>
                                filterValues.Contains(userGroup.Trim())) == (filter.Operator == PolicyFilterOperator.Equals);
                        }

                        // This predicate is compiled again each time a row reaches this line.
                        var predicate = GetFilterPredicate<UserRoleGroupDto>(filter).Compile();

                        return predicate.Invoke(user);
                    }
                ));
        }

        // The other operators are chained after the list filters, so for each row the list filters
        // are checked first.
        query = whereFilters.Aggregate(
            query,
            (current, filter) => current.Where(GetFilterPredicate<UserRoleGroupDto>(filter).Compile()));

        return query;
    }

    /// <summary>
    /// Builds p =&gt; body over the member that DefineFieldName chooses. Expression.PropertyOrField
    /// throws ArgumentException when T has no member of that name.
    /// </summary>
    public Expression<Func<T, bool>> GetFilterPredicate<T>(PolicyFilter filter)
    {
        var param = Expression.Parameter(typeof(T), "p");
        var field = Expression.PropertyOrField(
            param,
            DefineFieldName(filter.Type, filter.Operator)
        );
        Expression body = GenerateLambdaBody(filter, field);
        return Expression.Lambda<Func<T, bool>>(body, param);
    }

    /// <summary>
    /// For User filters, the list operators compare ids while the text operators compare UserName.
    /// The Recorder member is named by a literal, so it is resolved only when the expression is
    /// built.
    /// </summary>
    public static string DefineFieldName(
        PolicyFilterType filterType,
        PolicyFilterOperator filterOperator)
    {
        return filterType switch
        {
            PolicyFilterType.User => filterOperator == PolicyFilterOperator.Equals ||
                                     filterOperator == PolicyFilterOperator.NotEquals
                ? nameof(UserRoleGroupDto.UserId)
                : nameof(UserRoleGroupDto.UserName),
            PolicyFilterType.Role => nameof(UserRoleGroupDto.RoleId),
            PolicyFilterType.Group => nameof(UserRoleGroupDto.GroupIds),
            PolicyFilterType.Recorder => "RecorderGuid",
            PolicyFilterType.Department => nameof(UserRoleGroupDto.Department),
            PolicyFilterType.Position => nameof(UserRoleGroupDto.Position),
            _ => throw new NotImplementedException($"Filter type {filterType} is not implemented")
        };
    }

    /// <summary>
    /// Example: NotStartsWith "adm" on UserName becomes !p.UserName.StartsWith("adm"), and Equals
    /// [u1, u2] on UserId becomes list.Contains(p.UserId).
    /// </summary>
    public static Expression GenerateLambdaBody(
        PolicyFilter filter,
        MemberExpression filterField)
    {
        var method = DefineMethod(filter.Operator);

        var (instance, argument) = DefineInstanceAndArguments(filter, filterField);

        // The argument is null only for IsEmpty and IsNotEmpty, which become the static call
        // string.IsNullOrWhiteSpace(field). Text operators call a method on the field itself, so a
        // null field value throws when the delegate runs.
        var body = argument == null
            ? Expression.Call(method, instance)
            : Expression.Call(instance, method, argument);

        if (ShouldBeNegateExpression(filter.Operator))
        {
            return Expression.Not(body);
        }

        return body;
    }

    private static (Expression Instance, Expression? Argument) DefineInstanceAndArguments(
        PolicyFilter filter,
        MemberExpression filterField)
    {
        switch (filter.Operator)
        {
            case PolicyFilterOperator.Equals:
            case PolicyFilterOperator.NotEquals:
                // For list operators the filter's list is the call target and the row's field is
                // the argument. This is the reverse of the text operators.
                var filterEqualValues = filter.Operator == PolicyFilterOperator.Equals
                    ? filter.Equal
                    : filter.NotEqual;
                return (
                    Expression.Constant(filterEqualValues),
                    filterField);
            case PolicyFilterOperator.IsEmpty:
            case PolicyFilterOperator.IsNotEmpty:
                return (filterField, null);
        }

        // Each text operator reads its own property of the filter; an operator outside these cases
        // throws NotImplementedException.
        string? filterValue = filter.Operator switch
        {
            PolicyFilterOperator.Contains => filter.Contains,
            PolicyFilterOperator.NotContains => filter.NotContains,
            PolicyFilterOperator.StartsWith => filter.StartsWith,
            PolicyFilterOperator.NotStartsWith => filter.NotStartsWith,
            PolicyFilterOperator.EndsWith => filter.EndsWith,
            PolicyFilterOperator.NotEndsWith => filter.NotEndsWith,
            _ => throw new NotImplementedException(
                $"Filter operator {filter.Operator} is not implemented")
        };

        // A blank value throws here, so text operators need a non-blank value. The lists used by
        // the list operators get no such check.
        if (string.IsNullOrWhiteSpace(filterValue))
        {
            throw new Exception("Filter value is null");
        }

        return (
            filterField,
            Expression.Constant(filterValue));
    }


    /// <summary>
    /// Negative operators are built as the negation of their positive form, so NotEndsWith "x"
    /// becomes !field.EndsWith("x"). An operator not listed here throws.
    /// </summary>
    private static bool ShouldBeNegateExpression(PolicyFilterOperator filterOperator)
    {
        return filterOperator switch
        {
            PolicyFilterOperator.Equals => false,
            PolicyFilterOperator.Contains => false,
            PolicyFilterOperator.StartsWith => false,
            PolicyFilterOperator.EndsWith => false,
            PolicyFilterOperator.IsEmpty => false,
            PolicyFilterOperator.NotEquals => true,
            PolicyFilterOperator.NotContains => true,
            PolicyFilterOperator.NotStartsWith => true,
            PolicyFilterOperator.NotEndsWith => true,
            PolicyFilterOperator.IsNotEmpty => true,
            _ => throw new NotImplementedException(
                $"Filter operator {filterOperator} is not implemented")
        };
    }

    /// <summary>
    /// Equals and NotEquals share List&lt;string&gt;.Contains(string), and each negative operator
    /// shares its positive form's method. IsNullOrWhiteSpace is looked up without parameter types;
    /// if any lookup returns null, NotImplementedException is thrown.
    /// </summary>
    private static MethodInfo DefineMethod(PolicyFilterOperator filterOperator)
    {
        return filterOperator switch
        {
            PolicyFilterOperator.Equals => typeof(List<string>).GetMethod(
                nameof(List<>.Contains),
                [typeof(string)]),
            PolicyFilterOperator.NotEquals => typeof(List<string>).GetMethod(
                nameof(List<>.Contains),
                [typeof(string)]),
            PolicyFilterOperator.Contains => typeof(string).GetMethod(
                nameof(string.Contains),
                [typeof(string)]),
            PolicyFilterOperator.NotContains => typeof(string).GetMethod(
                nameof(string.Contains),
                [typeof(string)]),
            PolicyFilterOperator.StartsWith => typeof(string).GetMethod(
                nameof(string.StartsWith),
                [typeof(string)]),
            PolicyFilterOperator.NotStartsWith => typeof(string).GetMethod(
                nameof(string.StartsWith),
                [typeof(string)]),
            PolicyFilterOperator.EndsWith => typeof(string).GetMethod(
                nameof(string.EndsWith),
                [typeof(string)]),
            PolicyFilterOperator.NotEndsWith => typeof(string).GetMethod(
                nameof(string.EndsWith),
                [typeof(string)]),
            PolicyFilterOperator.IsEmpty => typeof(string).GetMethod(
                nameof(string.IsNullOrWhiteSpace)),
            PolicyFilterOperator.IsNotEmpty => typeof(string).GetMethod(
                nameof(string.IsNullOrWhiteSpace)),
            _ => throw new NotImplementedException(
                $"Filter operator {filterOperator} is not implemented")
        } ?? throw new NotImplementedException(
            $"Filter operator {filterOperator} is not implemented");
    }
}
