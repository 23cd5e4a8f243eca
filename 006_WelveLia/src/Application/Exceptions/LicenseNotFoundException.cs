/*
 * Plain exception carrying only a message, with no HTTP status attached.
 */
using System;

namespace WelveLia.Application.Exceptions;

public class LicenseNotFoundException : Exception
{
    public LicenseNotFoundException(string message) : base(message)
    {
    }
}
