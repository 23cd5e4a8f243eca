namespace WelveLia.Domain.ProcessModeling.Entities.MiningProcess;

/// <summary>
/// An action of a mined process.
/// </summary>
public class Action;
