/*
 * Pairs one gray user event with an integer rank.
 */
namespace WelveLia.Domain.TaskMining.Entities;

public class RankedAction
{
    public GrayUserEvent Event { get; set; }
    public int Rank { get; set; }
}
