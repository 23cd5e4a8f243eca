/*
 * Business exception for refused access. It can be built with no message, with a message, or with
 * a message and an inner exception.
 */
using System;

namespace WelveLia.Application.Exceptions.Concrete;

public class AccessDeniedException : BusinessException
{
    public AccessDeniedException()
    {
    }

    public AccessDeniedException(string message)
        : base(message)
    {
    }

    public AccessDeniedException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
