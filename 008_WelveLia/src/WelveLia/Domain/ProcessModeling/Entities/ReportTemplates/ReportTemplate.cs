/*
 * Describes a report template by its name and three on/off options for page numbers, page breaks
 * and agreement.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.ReportTemplates;

public class ReportTemplate
{
    [Key]
    public Guid Id { get; set; }

    public string Name { get; set; }
    public bool NeedNumbersInPages { get; set; }
    public bool NeedBreakPages { get; set; }
    public bool NeedAgreement { get; set; }
}
