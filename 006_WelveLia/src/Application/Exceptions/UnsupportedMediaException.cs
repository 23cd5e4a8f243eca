/*
 * Plain exception carrying only a message, with no HTTP status attached.
 */
using System;

namespace WelveLia.Application.Exceptions;

public class UnsupportedMediaException : Exception
{
    public UnsupportedMediaException(string message) : base(message)
    {
    }
}
