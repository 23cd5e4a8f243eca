/*
 * Builds a chainable Ardalis specification over AccessRule: each method adds to the shared Query
 * and returns the same instance.
 */
using System;
using System.Linq.Expressions;
using Ardalis.Specification;
using WelveLia.Domain.Core.Security.Entities;

namespace WelveLia.Infrastructure.Repositories.Specifications.SecurityRules
{
    public class AccessRuleSpec : Specification<AccessRule>
    {
        /// <summary>
        /// Repeated calls add further Where criteria, which the specification combines as
        /// successive filters.
        /// </summary>
        public AccessRuleSpec WithWhere(Expression<Func<AccessRule, bool>> expression)
        {
            Query.Where(expression);
            return this;
        }
        public AccessRuleSpec WithPermissionsAndResourceAccesses()
        {
            Query.Include(x => x.Permissions)
                    .Include(x => x.ResourceAccesses);
            return this;
        }
    }
}
