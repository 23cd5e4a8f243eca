/*
 * Holds a section of a report template, linked by id, with an integer StructureIndex and an
 * optional section name.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.ReportTemplates;

public class ReportTemplateSection
{
    [Key]
    public Guid Id { get; set; }

    public Guid ReportTemplateId { get; set; }
    public int StructureIndex { get; set; }
    public string? SectionName { get; set; }
}
