/*
 * Plain exception carrying only a message, with no HTTP status attached.
 */
using System;

namespace WelveLia.Application.Exceptions;

public class PermissionException : Exception
{
    public PermissionException(string message) : base(message)
    {
    }
}
