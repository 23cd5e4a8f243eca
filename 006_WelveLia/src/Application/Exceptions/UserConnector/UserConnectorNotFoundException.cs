/*
 * Sealed business exception for a user connector that is not found. It can be built empty, with a
 * message, or with a message and an inner exception.
 */
namespace WelveLia.Application.Exceptions.UserConnector;

using System;

public sealed class UserConnectorNotFoundException : BusinessException
{
    public UserConnectorNotFoundException()
    {
    }

    public UserConnectorNotFoundException(string message)
        : base(message)
    {
    }

    public UserConnectorNotFoundException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
