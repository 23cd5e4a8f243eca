/*
 * Business exception for a duplicate user connector. It offers the same three constructor forms:
 * no message, a message, or a message with an inner exception.
 */
namespace WelveLia.Application.Exceptions.UserConnector;

using System;

public class UserConnectorDuplicateException : BusinessException
{
    public UserConnectorDuplicateException()
    {
    }

    public UserConnectorDuplicateException(string message)
        : base(message)
    {
    }

    public UserConnectorDuplicateException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
