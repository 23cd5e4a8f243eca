/*
 * Business exception for a user connector that still has references. It can be built without a
 * message, with a message, or with a message plus the exception that caused it.
 */
namespace WelveLia.Application.Exceptions.UserConnector;

using System;

public class UserConnectorReferenceExistsException : BusinessException
{
    public UserConnectorReferenceExistsException()
    {
    }

    public UserConnectorReferenceExistsException(string message)
        : base(message)
    {
    }

    public UserConnectorReferenceExistsException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
