/*
 * String identifiers for three recommendation kinds: bottleneck relief, SLA prevention and
 * escalation.
 */
namespace WelveLia.Mining.Models.Prescription;

public static class RecommendationType
{
    public const string BottleneckRelief = "bottleneck-relief";
    public const string SlaPrevention = "sla-prevention";
    public const string Escalation = "escalation";
}
