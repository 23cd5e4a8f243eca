/*
 * Runs Ardalis specifications directly against an EF Core DbSet. Each method has the evaluator
 * apply the spec to the set, then runs the query either as a single-row fetch or as a full list.
 * The two-type overloads use the spec's projection, so they return TResult instead of the entity.
 */
namespace WelveLia.Infrastructure.Extensions;

using Ardalis.Specification;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public static class DbSetSpecificationExtensions
{
    public static async Task<T> GetBySpecAsync<T>(
        this DbSet<T> dbSet,
        ISpecification<T> spec,
        CancellationToken cancellationToken = default)
        where T : class
    {
        var query = SpecificationEvaluator.Default
           .GetQuery(dbSet.AsQueryable(), spec);

        // Returns the first match, or the default (null for an entity) when nothing matches; if
        // the spec sets no order, the database decides which row comes first.
        return await query.FirstOrDefaultAsync(cancellationToken);
    }

    public static async Task<TResult> GetBySpecAsync<T, TResult>(
        this DbSet<T> dbSet,
        ISpecification<T, TResult> spec,
        CancellationToken cancellationToken = default)
        where T : class
    {
        var query = SpecificationEvaluator.Default.GetQuery(
            dbSet.AsQueryable(), spec);

        return await query.FirstOrDefaultAsync(cancellationToken);
    }

    public static async Task<IReadOnlyList<T>> ListBySpecAsync<T>(
        this DbSet<T> dbSet,
        ISpecification<T> spec,
        CancellationToken cancellationToken = default)
        where T : class
    {
        var query = SpecificationEvaluator.Default
        .GetQuery(dbSet.AsQueryable(), spec);
        // Loads every row the spec selects; no matches gives an empty list, not null.
        return await query.ToListAsync(cancellationToken);
    }

    public static async Task<IReadOnlyList<TResult>> ListBySpecAsync<T, TResult>(
        this DbSet<T> dbSet,
        ISpecification<T, TResult> spec,
        CancellationToken cancellationToken = default)
        where T : class
    {
        var query = SpecificationEvaluator.Default
         .GetQuery(dbSet.AsQueryable(), spec);
        return await query.ToListAsync(cancellationToken);
    }
}
