/*
 * System property kinds; ElementName (1) is displayed as Element name.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Enums;

public enum SystemPropertyKind
{
    [Display(Name = "Element name")]
    ElementName = 1
}
