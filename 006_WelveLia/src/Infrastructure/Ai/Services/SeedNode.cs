/*
 * Carries one chosen fragment, tagged with a seed type, confidence and reason.
 */
using System;

namespace WelveLia.Infrastructure.Ai.Services;

public class SeedNode
{
    public Guid FragmentId { get; set; }
    public SeedType SeedType { get; set; } // 種子類型
    public float Confidence { get; set; } // 置信度
    /// <summary>
    /// Starts as an empty string rather than null until a reason is set.
    /// </summary>
    public string ReasonPhrase { get; set; } = string.Empty; // 選中原因
}
