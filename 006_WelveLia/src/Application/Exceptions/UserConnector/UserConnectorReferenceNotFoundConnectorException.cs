/*
 * Business exception raised when a user connector reference points to a connector that is not
 * found. It can be built empty, with a message, or with a message and an inner exception.
 */
namespace WelveLia.Application.Exceptions.UserConnector;

using System;

public class UserConnectorReferenceNotFoundConnectorException : BusinessException
{
    public UserConnectorReferenceNotFoundConnectorException()
    {
    }

    public UserConnectorReferenceNotFoundConnectorException(string message)
        : base(message)
    {
    }

    public UserConnectorReferenceNotFoundConnectorException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
