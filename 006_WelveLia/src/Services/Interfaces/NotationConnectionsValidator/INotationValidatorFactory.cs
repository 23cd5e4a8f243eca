/*
 * Returns the notation validator that matches a notation name string.
 */
namespace WelveLia.Services.Interfaces.NotationConnectionsValidator;

public interface INotationValidatorFactory
{
    INotationValidator Create(string notation);
}
