/*
 * Carries one property template's settings (order, required and visibility flags, group, type,
 * optional columns and access modifiers) as an immutable record.
 */
using WelveLia.DTOs.Core.Resources;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration
{
    /// <summary>
    /// Record equality compares Columns by reference, so templates with equal column contents in
    /// different collections are not equal.
    /// </summary>
    public record PropertyTemplateDto(
        int Id,
        string Name,
        int Order,
        bool IsDefault,
        bool IsRequired,
        string? Comment,
        string? Value,
        bool Visible,
        bool IsMulti,
        bool IsInheritance,
        Guid PropertyTemplateGroupId,
        string? DisplayName,
        int TypeId,
        IEnumerable<string>? Columns,
        ResourceModifierDTO AccessModifiers);
}
