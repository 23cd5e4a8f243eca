namespace WelveLia.Domain.ProcessModeling.Interfaces;

/// <summary>
/// Internal interface for AggregateRepository to set aggregate properties.
/// Not intended for external use.
/// </summary>
public interface IAggregateInternalSetter
{
    /// <summary>
    /// Sets the loaded version. ONLY used by AggregateRepository after load completes.
    /// Do not use from external code.
    /// </summary>
    void SetLoadedVersion(long version);

    /// <summary>
    /// Sets the current branch ID. ONLY used by AggregateRepository.
    /// Do not use from external code.
    /// </summary>
    void SetBranchId(Guid branchId);
}
