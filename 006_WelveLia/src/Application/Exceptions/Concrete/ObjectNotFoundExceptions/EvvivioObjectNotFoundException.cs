/*
 * Abstract base for not-found exceptions, so the whole family can be caught through one type. It
 * only forwards messages to the business exception.
 */
using System;

namespace WelveLia.Application.Exceptions.Concrete.ObjectNotFoundExceptions;

public abstract class EvvivioObjectNotFoundException : BusinessException
{
    public EvvivioObjectNotFoundException() { }

    public EvvivioObjectNotFoundException(string message)
        : base(message) { }

    public EvvivioObjectNotFoundException(string message, Exception inner)
        : base(message, inner) { }
}
