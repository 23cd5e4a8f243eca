/*
 * Immutable record grouping the cascade cells of one property template with that template's Id,
 * title and group Id.
 */
using System.Collections.Generic;
using System;

namespace WelveLia.InputModels;

public record CascadePropertyValue(int PropertyTemplateId,
                                      string PropertyTemplateTitle,
                                      Guid PropertyTemplateGroupId,
                                      IReadOnlyCollection<CascadeCell> CascadeCells
                                  )
{
    public int PropertyTemplateId { get; init; } = PropertyTemplateId;
    public string PropertyTemplateTitle { get; init; } = PropertyTemplateTitle;
    public Guid PropertyTemplateGroupId { get; init; } = PropertyTemplateGroupId;
    /// <summary>
    /// Each cell carries its own property Id and node values, so one template value can hold
    /// several cells.
    /// </summary>
    public IReadOnlyCollection<CascadeCell> CascadeCells { get; init; } = CascadeCells;
}
