/*
 * Validation failure that can hold a list of error texts for each key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Application.Exceptions;

public class BusinessValidationException : Exception
{
    public BusinessValidationException(string message) : base(message)
    {
    }

    /// <summary>
    /// The message joins every error text across all keys with newlines, so {a:[x,y], b:[z]} gives
    /// "x\ny\nz".
    /// </summary>
    public BusinessValidationException(IReadOnlyDictionary<string, string[]> errors) : base(string.Join('\n',
        errors.Select(x => x.Value).SelectMany(str => str)))
    {
        Errors = errors;
    }

    /// <summary>
    /// Stays null when the message-only constructor is used.
    /// </summary>
    public IReadOnlyDictionary<string, string[]> Errors { get; }
}
