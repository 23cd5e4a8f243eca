/*
 * A generic Entity Framework Core repository that works on a single entity set, taken from the
 * shared database context when the repository is built. The add, remove and update methods only
 * change what the context tracks, and no method here saves, so changes reach the database only
 * when the context is saved elsewhere. Queries run against the database either through predicates
 * or through Ardalis specifications. The Local variants apply the same specifications to entities
 * the context already tracks in memory, without a database round trip.
 */
using System.Linq.Expressions;
using Ardalis.Specification;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Models;

namespace WelveLia.Infrastructure.Repositories
{
    public class Repository<T> : IRepository<T> where T : class
    {
        /// <summary>
        /// Protected so that derived repositories can reach the same context that backs the entity
        /// set.
        /// </summary>
        protected readonly PSDatabaseContext _dbContext;
        private readonly DbSet<T> _dbSet;

        public Repository(PSDatabaseContext dbContext)
        {
            _dbContext = dbContext;
            // The set is resolved once here and reused by every method, so all of them share the
            // context's tracking state.
            _dbSet = _dbContext.Set<T>();
        }

        public virtual async Task AddAsync(T entity, CancellationToken cToken) => await _dbSet.AddAsync(entity, cToken);

        public virtual async Task AddRangeAsync(IEnumerable<T> entities, CancellationToken cToken) =>
            await _dbSet.AddRangeAsync(entities, cToken);

        public virtual void Remove(T entity) => _dbSet.Remove(entity);
        public async Task RemoveRangeAsync(IEnumerable<T> entities, CancellationToken cToken)
        {
            _dbSet.RemoveRange(entities);
            // RemoveRange is synchronous, so returning an already completed task just satisfies
            // the async signature.
            await Task.CompletedTask;
        }

        public virtual void Update(T entity) => _dbSet.Update(entity);
        public virtual void UpdateRange(IEnumerable<T> entities) => _dbSet.UpdateRange(entities);

        /// <summary>
        /// FindAsync checks entities the context already tracks before it queries the database, and
        /// yields null when nothing matches even though the declared type is non-nullable.
        /// </summary>
        public virtual async Task<T> GetByIdAsync(Guid id, CancellationToken cToken) => await _dbSet.FindAsync(new object[] { id }, cToken);

        public virtual async Task<IEnumerable<T>> GetAllAsync(CancellationToken cToken) => await _dbSet.ToListAsync(cToken);

        public virtual async Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken cToken) =>
            await _dbSet.Where(predicate).ToListAsync(cToken);

        public virtual async Task<bool> AnyAsync(Expression<Func<T, bool>> predicate, CancellationToken cToken) =>
            await _dbSet.AnyAsync(predicate, cToken);


        public virtual async Task<IEnumerable<IdTitleDto<TKey>>> GetAllIdsTitlesAsync<TKey>(
            Expression<Func<T, TKey>> idSelector,
            Expression<Func<T, string>> titleSelector,
            CancellationToken cancellationToken,
            Expression<Func<T, bool>>? predicate = null)
        {
            IQueryable<T> query = _dbSet.AsQueryable();

            // The filter is applied before the projection, so it runs on entity properties rather
            // than on the projected items.
            if (predicate is not null)
                query = query.Where(predicate);

            var projected = query
                .Select(x => new IdTitleDto<TKey>(
                    idSelector.Compile()(x),
                    titleSelector.Compile()(x)
                ));

            return await projected.AsNoTracking().ToListAsync(cancellationToken);
        }

        public async Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate, CancellationToken cToken) =>
            await _dbSet.FirstOrDefaultAsync(predicate, cToken);

        public async Task<T?> GetBySpecAsync(ISpecification<T> spec, CancellationToken cancellationToken = default) =>
            await ApplySpecification(spec).FirstOrDefaultAsync(cancellationToken);

        public async Task<TResult?> GetBySpecAsync<TResult>(ISpecification<T, TResult> spec, CancellationToken cancellationToken = default)
        {
            var query = ApplySpecification(spec);
            // A specification without a Selector throws InvalidOperationException rather than
            // returning null.
            IQueryable<TResult> resultQuery = query.Select(spec.Selector ?? throw new InvalidOperationException());
            return await resultQuery.FirstOrDefaultAsync(cancellationToken);
        }


        public async Task<IReadOnlyList<T>> ListBySpecAsync(ISpecification<T> spec, CancellationToken cancellationToken = default) =>
            await ApplySpecification(spec).ToListAsync(cancellationToken);

        public async Task<IReadOnlyList<TResult>> ListBySpecAsync<TResult>(ISpecification<T, TResult> spec, CancellationToken cancellationToken = default)
        {
            // Unlike the other specification methods, this one lets the evaluator apply the
            // specification's selector itself, which produces a query of TResult directly.
            var query = SpecificationEvaluator.Default.GetQuery(_dbSet, spec);
            return await query.ToListAsync(cancellationToken);
        }

        public T? GetBySpecFromLocal(ISpecification<T> spec) => ApplySpecificationToLocal(spec).FirstOrDefault();

        public IReadOnlyList<T> ListBySpecFromLocal(ISpecification<T> spec) => ApplySpecificationToLocal(spec).ToList();


        /// <summary>
        /// The false argument asks for full evaluation rather than criteria only, so ordering,
        /// includes and paging are applied along with filters.
        /// </summary>
        private IQueryable<T> ApplySpecification(ISpecification<T> specification) => SpecificationEvaluator
            .Default.GetQuery(_dbSet.AsQueryable(), specification, false);

        /// <summary>
        /// Local holds the entities this context tracks, including added entities that are not yet
        /// saved, so results can differ from a database query.
        /// </summary>
        private IQueryable<T> ApplySpecificationToLocal(ISpecification<T> specification) => SpecificationEvaluator
            .Default.GetQuery(_dbSet.Local.AsQueryable(), specification, false);
    }
}
