/*
 * Holds an approval outcome and recommendation; both may be null.
 */
namespace WelveLia.Services.Hypothesis;

public class HypothesisApprovalResponse
{
    public bool? IsApproved { get; set; }
    public string? Recommendation { get; set; }
}
