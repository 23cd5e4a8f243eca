/*
 * Business exception raised when no enabled user connector is found. It can be built without a
 * message, with a message, or with a message plus an inner exception.
 */
namespace WelveLia.Application.Exceptions.UserConnector;

using System;

public class UserConnectorNotFoundEnabledException : BusinessException
{
    public UserConnectorNotFoundEnabledException()
    {
    }

    public UserConnectorNotFoundEnabledException(string message)
        : base(message)
    {
    }

    public UserConnectorNotFoundEnabledException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
