/*
 * Business exception that carries only the key it was given, with no message.
 */
namespace WelveLia.Application.Exceptions.Concrete.ObjectNotFoundExceptions;

public sealed class DirectoryAttributeNotFoundException(string key) : BusinessException
{
    public string Key { get; } = key;
}
