/*
 * Holds an enabled flag plus the names of two allocation fields.
 */
namespace WelveLia.InputModels;

public class IAllocationSettingsRequest
{
    public bool Enabled { get; set; }
    public string AllocationField { get; set; }
    public string AllocationAdditionalField { get; set; }
}
