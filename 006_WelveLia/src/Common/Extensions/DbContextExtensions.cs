/*
 * Extensions on DbContext for bulk inserts and for running a delegate inside a database
 * transaction. The void and non-generic overloads wrap the action in a delegate that returns true
 * and route to the generic versions. A given outer transaction is shared with this context, and a
 * transaction already open on the context is reused. In both cases the action runs without commit
 * or rollback here, so the transaction's owner decides the outcome. Only a transaction begun here
 * is committed, or rolled back and rethrown on any exception.
 */
using LinqToDB.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace WelveLia.Common.Extensions;

public static class DbContextExtensions
{
    /// <summary>
    /// Delegates hand the active transaction to the caller's work, so nested code can pass it on as
    /// the outer argument.
    /// </summary>
    public delegate TResult TransactionAction<out TResult>(IDbContextTransaction transaction);

    public delegate void TransactionAction(IDbContextTransaction transaction);

    public delegate Task<TResult> AsyncTransactionAction<TResult>(IDbContextTransaction transaction, CancellationToken cancellationToken);

    public delegate Task AsyncTransactionAction(IDbContextTransaction transaction, CancellationToken cancellationToken);

    public static void BulkInsert<T>(this DbContext context, IEnumerable<T> entities)
        where T : class
    {
        // BulkCopy writes through linq2db rather than the change tracker, so the inserted entities
        // are not tracked and SaveChanges is not involved.
        context.BulkCopy(entities);
    }
    
    public static Task BulkInsertAsync<T>(this DbContext context, IEnumerable<T> entities, CancellationToken token = default)
        where T : class
    {
        return context.BulkCopyAsync(entities, token);
    }
    
    public static void ExecuteTransaction(this DbContext context, TransactionAction action, IDbContextTransaction? outer = null)
    {
        // The returned true only satisfies the generic overload's signature and is discarded.
        ExecuteTransaction(context, (transaction) =>
        {
            action(transaction);

            return true;
        }, outer);
    }
    
    public static TResult ExecuteTransaction<TResult>(this DbContext context, TransactionAction<TResult> action, IDbContextTransaction? outer = null)
    {
        if (outer is not null)
        {
            // EF Core requires this transaction to be on the connection this context uses, and it
            // stays uncommitted here.
            context.Database.UseTransaction(outer.GetDbTransaction());

            return action(outer);
        }
        
        var existingTransaction = context.Database.CurrentTransaction;

        if (existingTransaction is not null)
        {
            // Reusing the current transaction leaves it open, so the work only persists if its
            // starter commits it.
            return action(existingTransaction);
        }

        using var transaction = context.Database.BeginTransaction();

        try
        {
            var result = action(transaction);

            transaction.Commit();

            return result;
        }
        catch
        {
            // Any exception from the action or from Commit leads to a rollback, and the original
            // exception is then rethrown.
            transaction.Rollback();

            throw;
        }
    }

    public static Task ExecuteTransactionAsync(this DbContext context, AsyncTransactionAction action, IDbContextTransaction? outer = null, CancellationToken cancellationToken = default)
    {
        return ExecuteTransactionAsync(context, async (transaction, token) =>
        {
            await action(transaction, token);

            return true;
        }, outer, cancellationToken);
    }

    public static async Task<TResult> ExecuteTransactionAsync<TResult>(this DbContext context, AsyncTransactionAction<TResult> action, IDbContextTransaction? outer = null, CancellationToken cancellationToken = default)
    {
        if (outer is not null)
        {
            // Async version of the same three-way choice: outer transaction, current transaction,
            // or a new one owned here.
            await context.Database.UseTransactionAsync(outer.GetDbTransaction(), cancellationToken);

            var innerResult = await action(outer, cancellationToken);
            return innerResult;
        }

        var existingTransaction = context.Database.CurrentTransaction;

        if (existingTransaction is not null)
        {
            var innerResult = await action(existingTransaction, cancellationToken);
            return innerResult;
        }

        var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            var result = await action(transaction, cancellationToken);

            await transaction.CommitAsync(cancellationToken);

            return result;
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);

            throw;
        }
        finally
        {
            // Disposal happens in finally, so the new transaction is released after commit and
            // after rollback alike.
            if (transaction is not null)
            {
                await transaction.DisposeAsync();
            }
        }
    }
}
