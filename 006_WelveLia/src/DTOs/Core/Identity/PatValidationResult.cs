/*
 * Holds a validation outcome as a collection of exceptions.
 */
namespace WelveLia.DTOs.Core.Identity;

public readonly struct PatValidationResult
{
    /// <summary>
    /// Set only by the factories; a default instance leaves it null.
    /// </summary>
    public IReadOnlyCollection<Exception> Errors { get; private init; }

    public static PatValidationResult Success() => new() { Errors = Array.Empty<Exception>() };

    public static PatValidationResult Failure(IReadOnlyCollection<Exception> errors) => new() { Errors = errors };
}
