namespace WelveLia.AI.Models.Discovery;

/// <summary>How the process model of a discovery run was obtained: only the DFG, or the inductive miner's Petri net.</summary>
public enum DiscoveryAlgorithm
{
    Dfg,
    NativeInductiveMiner
}
