/*
 * Immutable record holding one property template: its IDs, names, type, optional value and its
 * required, multi-value and inheritance flags. `Name` and `DisplayName` default to empty strings,
 * while `Value` may be null.
 */
using System;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Data model cho property template từ database
/// </summary>
public sealed record PropertyTemplateInfo
{
    public int PropertyTemplateId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public int TypeId { get; init; }
    public string? Value { get; init; }
    public Guid PropertyTemplateGroupId { get; init; }
    public bool IsRequired { get; init; }
    public bool IsMulti { get; init; }
    public bool IsInheritance { get; init; }
}
