/*
 * Business exception for a duplicate tag name, with three forms: no message, a message, or a
 * message with an inner exception.
 */
using System;

namespace WelveLia.Application.Exceptions;

public class TagWithNameAlreadyExistsException : BusinessException
{
    public TagWithNameAlreadyExistsException()
    {
    }

    public TagWithNameAlreadyExistsException(string message)
        : base(message)
    {
    }

    public TagWithNameAlreadyExistsException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
