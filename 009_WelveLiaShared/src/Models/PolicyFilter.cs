using WelveLia.Shared.Enums;

namespace WelveLia.Shared.Models;

/// <summary>
/// One condition of a policy on users, groups, roles or recorders: the filtered attribute, the
/// operator and the value that operator reads (Equal/NotEqual hold lists of ids).
/// </summary>
public class PolicyFilter
{
    public PolicyFilterType Type { get; set; }
    public PolicyFilterOperator Operator { get; set; }
    public string? Contains { get; set; }
    public string? NotContains { get; set; }
    public string? StartsWith { get; set; }
    public string? NotStartsWith { get; set; }
    public string? EndsWith { get; set; }
    public string? NotEndsWith { get; set; }
    public List<string>? Equal { get; set; }
    public List<string>? NotEqual { get; set; }
}
