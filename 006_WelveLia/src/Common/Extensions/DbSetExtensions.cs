/*
 * Marks ISoftDelete entities as deleted by stamping DeletedOn and marking them for update instead
 * of removing them. Nothing reaches the database until SaveChanges runs.
 */
using WelveLia.Domain.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Common.Extensions;

public static class DbSetExtensions
{
    public static void SoftDelete<T>(this DbSet<T> dbSet, T entity)
        where T : class, ISoftDelete
    {
        if (entity is not ISoftDelete)
        {
            return;
        }
        
        // The one-argument overload uses the current UTC time.
        dbSet.SoftDelete(entity, DateTime.UtcNow);
    }

    public static void SoftDelete<T>(this DbSet<T> dbSet, T entity, DateTime deletedOn)
        where T : class, ISoftDelete
    {
        entity.DeletedOn = deletedOn;

        // Update marks the entity and its reachable graph as modified, so every column is written,
        // not only DeletedOn.
        dbSet.Update(entity);
    }

}
