/*
 * Sealed business exception for a duplicate user connector key. It can be built empty, with a
 * message, or with a message and the exception that caused it.
 */
namespace WelveLia.Application.Exceptions.UserConnector;

using System;

public sealed class UserConnectorKeyDuplicateException : BusinessException
{
    public UserConnectorKeyDuplicateException()
    {
    }

    public UserConnectorKeyDuplicateException(string message)
        : base(message)
    {
    }

    public UserConnectorKeyDuplicateException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
