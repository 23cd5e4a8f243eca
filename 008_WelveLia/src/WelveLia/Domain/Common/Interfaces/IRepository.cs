/*
 * A generic repository contract for class entities: async add, lookup by Guid, predicate queries
 * and Ardalis.Specification queries, alongside synchronous Remove, Update and UpdateRange.
 * Predicates and selectors are expression trees rather than delegates, and each specification
 * method has an entity form and a projected-result form.
 */
using System.Linq.Expressions;

using Ardalis.Specification;
using WelveLia.Shared.Models;

namespace WelveLia.Domain.Common.Interfaces;

public interface IRepository<T>
    where T : class
{
    Task AddAsync(T entity, CancellationToken cToken);

    /// <summary>
    /// Lookup takes a Guid whatever key type the entity declares.
    /// </summary>
    Task<T?> GetByIdAsync(Guid id, CancellationToken cToken);

    Task<IEnumerable<T>> GetAllAsync(CancellationToken cToken);

    void Remove(T entity);

    Task RemoveRangeAsync(IEnumerable<T> entities, CancellationToken cToken);

    void Update(T entity);

    void UpdateRange(IEnumerable<T> entities);

    Task<IEnumerable<T>> FindAsync(Expression<Func<T, bool>> predicate, CancellationToken cToken);

    Task<bool> AnyAsync(Expression<Func<T, bool>> predicate, CancellationToken cToken);

    /// <summary>
    /// Each entity is projected to an id and title pair through the two selectors; the optional
    /// predicate, when given, narrows which entities are included.
    /// </summary>
    Task<IEnumerable<IdTitleDto<TKey>>> GetAllIdsTitlesAsync<TKey>(
        Expression<Func<T, TKey>> idSelector,
        Expression<Func<T, string>> titleSelector,
        CancellationToken cancellationToken,
        Expression<Func<T, bool>>? predicate = default
    );

    Task<T?> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate, CancellationToken cToken);

    Task AddRangeAsync(IEnumerable<T> entities, CancellationToken cToken);

    Task<T?> GetBySpecAsync(ISpecification<T> spec, CancellationToken cancellationToken = default);
    /// <summary>
    /// The TResult overloads take a specification that carries a projection and return the
    /// projected values.
    /// </summary>
    Task<TResult?> GetBySpecAsync<TResult>(ISpecification<T, TResult> spec, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<T>> ListBySpecAsync(ISpecification<T> spec, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TResult>> ListBySpecAsync<TResult>(ISpecification<T, TResult> spec, CancellationToken cancellationToken = default);

    /// <summary>
    /// The FromLocal methods are synchronous, unlike the async BySpec methods.
    /// </summary>
    T? GetBySpecFromLocal(ISpecification<T> spec);
    IReadOnlyList<T> ListBySpecFromLocal(ISpecification<T> spec);}
