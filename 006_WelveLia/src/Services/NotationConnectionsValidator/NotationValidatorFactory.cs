/*
 * Maps a notation name to its validator. Because the comparison goes through ToLower, "ArchiMate"
 * and "archimate" both return the keyed "archimate" instance, and any other name throws
 * ArgumentOutOfRangeException.
 */
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Services.Interfaces.NotationConnectionsValidator;

namespace WelveLia.Services.NotationConnectionsValidator;

public sealed class NotationValidatorFactory : INotationValidatorFactory
{
    private readonly INotationValidator _archimateValidator;

    public NotationValidatorFactory([FromKeyedServices("archimate")] INotationValidator archimateValidator)
    {
        _archimateValidator = archimateValidator;
    }

    /// <summary>
    /// Every call returns the same injected instance, and a null notation throws
    /// NullReferenceException from ToLower.
    /// </summary>
    public INotationValidator Create(string notation)
    {
        return notation.ToLower() switch
        {
            "archimate" => _archimateValidator,
            _ => throw new ArgumentOutOfRangeException($"Валидируется не известный тип нотации: {notation}.")
        };
    }
}
