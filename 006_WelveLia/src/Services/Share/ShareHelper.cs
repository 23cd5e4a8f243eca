/*
 * Builds a predicate expression tree that tests whether an entity's selected key equals a given
 * value, usable as a query filter.
 */
using System;
using System.Linq.Expressions;

namespace WelveLia.Services.Share;

public static class ShareHelper
{
    /// <summary>
    /// Reuses keySelector's own parameter so its body stays bound, and types the constant as TKey
    /// so both sides of Equal match.
    /// </summary>
    public static Expression<Func<TEntity, bool>> BuildEqualityFilterPredicate<TKey, TEntity>(TKey entityKey, Expression<Func<TEntity, TKey>> keySelector) where TKey : struct, IEquatable<TKey> where TEntity : class
        => Expression.Lambda<Func<TEntity, bool>>(Expression.Equal(keySelector.Body, Expression.Constant(entityKey, typeof(TKey))), keySelector.Parameters);
}
