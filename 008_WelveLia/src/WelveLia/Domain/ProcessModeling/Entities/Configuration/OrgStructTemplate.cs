/*
 * Holds org-structure options as two flags, ShowIsAdditionalInfo and MultiplyValues, under an int
 * key.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

// ReSharper disable once InconsistentNaming
public class OrgStructTemplate
{
    [Key]
    public int Id { get; set; }

    public bool ShowIsAdditionalInfo { get; set; }

    public bool MultiplyValues { get; set; }
}
