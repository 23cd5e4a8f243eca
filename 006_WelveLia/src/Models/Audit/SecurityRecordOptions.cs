/*
 * Options for one security record: the action, its importance, the result text, and optionally the
 * object, the subject and changed parameters.
 */
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.SerializationTypes;
using System;
using System.Collections.Generic;

namespace WelveLia.Models.Audit;

public record SecurityRecordOptions
{
    /// <summary>
    /// Property initializers run before this body, so OperationSubject becomes Subject "System"
    /// despite its null initializer. An object initializer can still replace it.
    /// </summary>
    public SecurityRecordOptions()
    {
        OperationSubject = new(Subject: "System");
    }

    public required SecurityLoggableAction Action { get; init; }

    public required ImportanceLevel ImportanceLevel { get; init; }

    public required string OperationResult { get; init; }

    public OperationObject? OperationObject { get; init; } = null;

    public OperationSubject? OperationSubject { get; init; } = null;

    public IEnumerable<ChangedParameterRecord>? ChangedParameters { get; init; } = null;


    public string? Message { get; init; } = null;
}
