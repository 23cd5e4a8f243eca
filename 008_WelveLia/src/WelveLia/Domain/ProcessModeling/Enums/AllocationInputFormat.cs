/*
 * Input formats for allocation values: Fte is 1, LoadPercent is 2.
 */
namespace WelveLia.Domain.ProcessModeling.Enums;

public enum AllocationInputFormat
{
    Fte = 1,
    LoadPercent = 2
}
