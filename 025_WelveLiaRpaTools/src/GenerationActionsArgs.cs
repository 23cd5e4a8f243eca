/*
 * Options for WithUserEvents, where AddDelay inserts a wait step before each event step.
 */
namespace WelveLia.RpaTools;

public class GenerationActionsArgs
{
    public bool AddDelay { get; set; }
}
