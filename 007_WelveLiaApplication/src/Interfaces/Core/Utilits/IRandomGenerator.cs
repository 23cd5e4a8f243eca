/*
 * Declares a source of positive random integers and of new Guids.
 */
namespace WelveLia.Application.Interfaces.Core.Utilits;

public interface IRandomGenerator
{
    int NextPositiveInt();
    Guid NewGuid();
}
