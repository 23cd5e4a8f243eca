/*
 * Compares two objects of the same type property by property, by reflection, and returns a record
 * for each readable public instance property whose values differ. One method compares every
 * property except those named, the other compares only those named; both turn the expression list
 * into property names through GetPropertyName first. Values are stored as their ToString text,
 * with null kept as null.
 */
using WelveLia.SerializationTypes;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace WelveLia.Common.Extensions;

public static class ObjectExtensions
{
	public static List<ChangedParameterRecord> GetChangesWithExcludedProperties<T>(
		this T originalObject,
		T updatedObject,
		params Expression<Func<T, object>>[] excludeProperties)
	{
		// An expression that GetPropertyName cannot read yields a placeholder text that no
		// property name can equal, so it excludes nothing.
		var excludePropertiesNames = excludeProperties
			.Select(GetPropertyName)
			.ToHashSet();

		var changes = new List<ChangedParameterRecord>();
		// Uses the compile-time type T, so properties declared only on a derived runtime type are
		// never compared.
		var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
			.Where(p => !excludePropertiesNames.Contains(p.Name));

		foreach (var property in properties)
		{
			if (property.CanRead)
			{
				var originalValue = property.GetValue(originalObject);
				var updatedValue = property.GetValue(updatedObject);
				// The static Equals handles nulls and compares boxed value types by value;
				// reference types without their own Equals override count as changed whenever the
				// instances differ, even with equal contents.
				if (!Equals(originalValue, updatedValue))
				{
					changes.Add(new ChangedParameterRecord(property.Name, originalValue?.ToString(), updatedValue?.ToString()));
				}
			}
		}

		return changes;
	}
	
	public static List<ChangedParameterRecord> GetChangesForProperties<T>(
		this T originalObject,
		T updatedObject,
		params Expression<Func<T, object>>[] includeProperties)
	{
		var includePropertiesNames = includeProperties
			.Select(GetPropertyName)
			.ToHashSet();

		var changes = new List<ChangedParameterRecord>();
		var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
			.Where(p => includePropertiesNames.Contains(p.Name));

		foreach (var property in properties)
		{
			if (property.CanRead)
			{
				var originalValue = property.GetValue(originalObject);
				var updatedValue = property.GetValue(updatedObject);
				if (!Equals(originalValue, updatedValue))
				{
					changes.Add(new ChangedParameterRecord(property.Name, originalValue?.ToString(), updatedValue?.ToString()));
				}
			}
		}

		return changes;
	}

	private static string GetPropertyName<T>(Expression<Func<T, object>> expression)
	{
		// The unary case covers value-type properties: for x => x.Id with an int Id, the lambda
		// body is a Convert to object wrapping the member access, and the member name is still
		// read.
		return expression.Body switch
		{
			MemberExpression memberExpression => memberExpression.Member.Name,
			UnaryExpression { Operand: MemberExpression memberExpression } => memberExpression.Member.Name,
			_ => "Unsupported expression"
		};
	}
}
