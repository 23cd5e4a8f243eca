/*
 * Runs a FluentValidation validator and throws BusinessValidationException carrying the errors
 * grouped by property when any rule fails. Two overloads first log one error entry per failing
 * property through the given logger; the third throws without logging. A valid instance returns
 * normally with nothing logged.
 */
using FluentValidation;

using Microsoft.Extensions.Logging;

using WelveLia.Application.Exceptions;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Extensions;

public static class ValidatorExtensions
{
	public static void ThrowIfInvalid<T, TLogger>(
		this IValidator<T> validator, 
		T instance,
		ILogger<TLogger> logger)
	{
		var result = validator.Validate(instance);
		// Groups failures by property name into arrays of messages, so several rules failing on
		// one property share one entry.
		var errorsDictionary = result.ToDictionary();
		if (errorsDictionary.Any())
		{
			foreach (var (key, value) in errorsDictionary)
			{
				// Messages are comma-joined, so Name failing "required" and "too long" logs
				// "required, too long".
				logger.LogError("Validation failed for {Property}: {Messages}",
					key,
					string.Join(", ", value)
				);
			}

			throw new BusinessValidationException(errorsDictionary.AsReadOnly());
		}
	}

	public static async Task ThrowIfInvalidAsync<T, TLogger>(
		this IValidator<T> validator,
		T instance,
		ILogger<TLogger> logger,
		CancellationToken cancellationToken = default)
	{
		// ValidateAsync runs the validator's asynchronous rules as well and passes on the
		// cancellation token.
		var result = await validator.ValidateAsync(instance, cancellationToken);
		var errorsDictionary = result.ToDictionary();
		if (errorsDictionary.Any())
		{
			foreach (var (key, value) in errorsDictionary)
			{
				logger.LogError("Validation failed for {Property}: {Messages}",
					key,
					string.Join(", ", value)
				);
			}

			throw new BusinessValidationException(errorsDictionary.AsReadOnly());
		}
	}

	/// <summary>
	/// Same check with no logging, for callers that have no logger.
	/// </summary>
	public static void ThrowIfInvalid<T>(
		this IValidator<T> validator,
		T instance)
	{
		var result = validator.Validate(instance);
		var errorsDictionary = result.ToDictionary();
		if (errorsDictionary.Any())
		{
			throw new BusinessValidationException(errorsDictionary.AsReadOnly());
		}
	}
}
