/*
 * Ties a report template, referenced only by its id, to an element category, a property template
 * name and a notation id, each an optional string.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.ReportTemplates;

public class ReportTemplateElementProperty
{
    [Key]
    public Guid Id { get; set; }

    public Guid ReportTemplateId { get; set; }
    public string? ElementCategory { get; set; }
    public string? PropertyTemplateName { get; set; }
    public string? NotationId { get; set; }
}
