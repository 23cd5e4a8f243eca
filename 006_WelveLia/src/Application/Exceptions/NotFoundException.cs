/*
 * Plain exception. The two-argument form builds the message as "name (key)", e.g. "Map (42)".
 */
using System;

namespace WelveLia.Application.Exceptions;

public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }

    public NotFoundException(string name, object key) : base($"{name} ({key})")
    {
    }
}
