/*
 * Business exception for a duplicate group name, built with or without a message.
 */
namespace WelveLia.Application.Exceptions.Concrete;

public sealed class GroupWithNameAlreadyExistsException : BusinessException
{
    public GroupWithNameAlreadyExistsException()
    {
    }

    public GroupWithNameAlreadyExistsException(string message)
        : base(message)
    {
    }
}
