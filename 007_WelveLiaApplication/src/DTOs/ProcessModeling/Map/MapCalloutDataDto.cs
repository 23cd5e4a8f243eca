/*
 * Holds one callout's text, display toggles, template ids, size and position. Id, content and
 * toggles stay settable, while size and position are init-only.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public record MapCalloutDataDto : IPositionDto, IDimensionsDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Nullable, so a callout may belong to no group.
    /// </summary>
    public Guid? GroupId { get; set; }
    public string Value { get; set; }
    public bool ShowNumber { get; set; }
    public bool ShowName { get; set; }
    public bool ShowTime { get; set; }
    public List<int> PropertyTemplateIds { get; set; }
    public double Width { get; init; }
    public double Height { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
}
