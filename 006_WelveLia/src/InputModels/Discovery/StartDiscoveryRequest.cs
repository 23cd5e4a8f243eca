namespace WelveLia.InputModels.Discovery;

/// <summary>
/// Request body for starting a new dual-track discovery run.
/// </summary>
public sealed record StartDiscoveryRequest(
    Guid BusinessProcessId,
    Guid? MapId = null);
