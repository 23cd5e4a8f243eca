/*
 * Outcome of a license allocation: optional success text and string-keyed error messages.
 */
namespace WelveLia.ViewModels.License;

public class SetLicenseAllocationViewModel
{
    public string? Success { get; set; }

    public Dictionary<string, string>? AllocationErrors { get; set; }
}
