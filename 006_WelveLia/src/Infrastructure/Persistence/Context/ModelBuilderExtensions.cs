/*
 * Adds a filter, written against an interface, to every root entity type that implements it. Each
 * filter is rewritten onto that entity's own parameter and ANDed with any filter already present.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

using System.Linq.Expressions;

namespace WelveLia.Infrastructure.Persistence.Context;
internal static class ModelBuilderExtensions
{
    public static ModelBuilder AppendGlobalQueryFilter<TInterface>(this ModelBuilder modelBuilder, Expression<Func<TInterface, bool>> filter)
    {
        // Only root types are taken, since EF Core allows query filters only on the root of a
        // hierarchy. Matching uses the interface's simple name, not its full type.
        var entityTypes = modelBuilder.Model.GetEntityTypes()
            .Where(e => e.BaseType == null
                     && e.ClrType.GetInterface(typeof(TInterface).Name) != null)
            .Select(e => e.ClrType);

        foreach (var type in entityTypes)
        {
            // The lambda must be typed for the entity, so the interface-typed parameter is
            // replaced by one of the entity's CLR type.
            var param = Expression.Parameter(modelBuilder.Entity(type).Metadata.ClrType);
            var body = ReplacingExpressionVisitor.Replace(
                filter.Parameters.Single(),
                param,
                filter.Body);
            var current = modelBuilder.Entity(type).Metadata.GetQueryFilter();

            // HasQueryFilter replaces an earlier filter, so an existing filter A is rebound to the
            // same parameter and kept as A && new filter.
            if (current is not null)
            {
                var currentBody = ReplacingExpressionVisitor.Replace(
                    current.Parameters.Single(),
                    param,
                    current.Body);

                body = Expression.AndAlso(currentBody, body);
            }

            modelBuilder.Entity(type).HasQueryFilter(Expression.Lambda(body, param));
        }

        return modelBuilder;
    }
}
