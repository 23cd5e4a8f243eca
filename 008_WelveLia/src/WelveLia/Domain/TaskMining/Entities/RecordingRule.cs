/*
 * Defines a named recording rule. Its type is fixed at initialization, and it has an enable flag,
 * creation and modification audit fields, the prohibitions it holds and a list of recorder policy
 * filters. Id is generated on construction and has a private setter.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Shared.Models;

namespace WelveLia.Domain.TaskMining.Entities;

public class RecordingRule
{
    [Key]
    public Guid Id { get; private set; } = Guid.NewGuid();
    public string Name { get; set; }
    public string? Description { get; set; }
    public RecordingRuleType RecordingRuleType { get; init; }
    public bool Enable { get; set; }
    public DateTime DateCreated { get; init; }
    public DateTime? DateModified { get; set; }
    public string? ModifiedBy { get; set; }

    public List<RecordingRuleProhibition> Prohibitions { get; set; } = new();
    public List<PolicyFilter> RecordersFilters { get; set; } = new();
}
