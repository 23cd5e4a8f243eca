using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using WelveLia.Domain.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace WelveLia.Common.Extensions;

/// <summary>
/// Reflection and query helpers for entities. One serializes the [Key]-attributed property values
/// to JSON. The others load an IResource by Guid id, either returning null when it is missing or
/// throwing when it is missing.
/// </summary>
public static class EntityExtensions
{
    public static string GetKeyValues<T>(this T entity)
    {
        var keyValues = new Dictionary<string, object?>();
        // Properties are read from the compile-time T, so [Key] members that exist only on a
        // derived runtime type are not seen.
        var type = typeof(T);

        var props = type.GetProperties();
        foreach (var prop in props)
        {
            var keyAttribute = prop.GetCustomAttribute<KeyAttribute>();
            if (keyAttribute == null)
            {
                continue;
            }
            
            var name = prop.Name;
            var value = prop.GetValue(entity);
            keyValues.Add(name, value);
        }

        // An entity with [Key] Id = 5 gives {"Id":5}, and one with no [Key] property gives "{}".
        return JsonConvert.SerializeObject(keyValues);
    }

	public static Task<T?> TryGetById<T>(this IQueryable<T> query, Guid id, CancellationToken cancellationToken)
       where T : IResource<Guid, Guid>
	{
		// Returns null when no row has this id.
		return query.FirstOrDefaultAsync(p => p.Id == id, cancellationToken);
	}
	
	public static async Task<T> GetById<T>(this IQueryable<T> query, Guid id, CancellationToken cancellationToken = default)
       where T : IResource<Guid, Guid>
	{
		var output = await query.TryGetById(id, cancellationToken);
		
		// A missing entity raises a plain Exception with the message "Entity not found".
		return output ?? throw new Exception("Entity not found");
	}
	
	public static async Task<TResult> GetById<TS, TResult>(this IQueryable<TS> query, Guid id, Expression<Func<TS, TResult>> selector, CancellationToken cancellationToken = default)
       where TS : IResource<Guid, Guid>
    {
		// Filtering and projection run in the query, and Take(1) fetches at most one row.
		var output = await query
			.Where(p => p.Id == id)
			.Select(selector)
			.Take(1)
			.ToListAsync(cancellationToken);
		
		// A null projected value also throws, so p => p.Name on a row whose Name is null fails
		// just as a missing row does.
		return output.Count > 0 && output[0] != null ? output[0] : throw new Exception("Entity not found");
    }
}
