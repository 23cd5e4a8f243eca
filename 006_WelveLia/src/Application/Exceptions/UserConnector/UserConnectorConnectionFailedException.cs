/*
 * Business exception for a failed user connector connection. It can be built empty, with a
 * message, or with a message and the underlying exception that caused it.
 */
namespace WelveLia.Application.Exceptions.UserConnector;

using System;

public class UserConnectorConnectionFailedException : BusinessException
{
    public UserConnectorConnectionFailedException()
    {
    }

    public UserConnectorConnectionFailedException(string message)
        : base(message)
    {
    }

    public UserConnectorConnectionFailedException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
