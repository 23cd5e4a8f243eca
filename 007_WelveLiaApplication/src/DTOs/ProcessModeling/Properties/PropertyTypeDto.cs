/*
 * Sealed class whose seven properties are all required, so every object initializer must set each
 * one, though setters remain public afterward.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Properties;
public sealed class PropertyTypeDto
{
    public required int Id { get; set; }
    public required string Name { get; set; }
    public required string EditorType { get; set; }
    public required string Format { get; set; }
    public required string DataType { get; set; }
    public required string Category { get; set; }
    public required string CategoryAlias { get; set; }
}
