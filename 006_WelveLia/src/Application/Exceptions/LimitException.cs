/*
 * Plain exception carrying only a message, with no HTTP status attached.
 */
using System;

namespace WelveLia.Application.Exceptions;

public class LimitException : Exception
{
    public LimitException(string message) : base(message)
    {
    }
}
