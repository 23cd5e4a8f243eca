/*
 * Exempts one policy filter from a single prohibition, holding the filter, the owning prohibition
 * and that prohibition's Guid as its link.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Shared.Models;

namespace WelveLia.Domain.TaskMining.Entities;

public class RecordingProhibitionException
{
    [Key]
    public Guid Id { get; set; } = Guid.NewGuid();

    public PolicyFilter ExceptionFilter { get; set; }

    public RecordingRuleProhibition Prohibition { get; set; } = null!;
    public Guid ProhibitionId { get; set; }
}
