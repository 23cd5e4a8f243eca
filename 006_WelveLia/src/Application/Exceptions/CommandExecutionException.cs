/*
 * Exception for a failed command, which may wrap the exception that caused it.
 */
using System;

namespace WelveLia.Application.Exceptions;

public class CommandExecutionException : Exception
{
    public CommandExecutionException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}
