/*
 * Owned, immutable record holding one connector property value; all of its state lives in
 * PropertyStateBase.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Domain.ProcessModeling.Aggregates;

[Cacheable]
[Owned]
public record ConnectorPropertyState : PropertyStateBase
{
    public ConnectorPropertyState()
    {
    }

    /// <summary>
    /// Forwards the property id, template id and nullable value to the base record.
    /// </summary>
    public ConnectorPropertyState(Guid propertyId, int propertyTemplateId, string? value)
        : base(propertyId, propertyTemplateId, value)
    {
    }
}
