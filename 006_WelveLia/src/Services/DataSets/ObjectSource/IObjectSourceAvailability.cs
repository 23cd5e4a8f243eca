using WelveLia.Common.Interfaces;

namespace WelveLia.Services.DataSets.ObjectSource;

public interface IObjectSourceAvailability : IScopedService
{
    /// <summary>
    /// Maps a notation id to the element ids available in it.
    /// </summary>
    Task<IReadOnlyDictionary<int, IReadOnlyCollection<int>>> GetAvailableElementIdsByNotationIdAsync(
        CancellationToken cancellationToken = default);

	/// <summary>
	/// Maps an element id to its enabled level ids, only for the requested elements.
	/// </summary>
	Task<IReadOnlyDictionary<int, IReadOnlyCollection<int>>> GetEnabledLevelIdsByElementIdAsync(
		IReadOnlyCollection<int> elementIds,
		CancellationToken cancellationToken = default);


	/// <summary>
	/// Looks up by level number, not by level id.
	/// </summary>
	Task<IReadOnlyCollection<int>> GetEnabledElementIdsOnLevelAsync(int levelNumber, CancellationToken cancellationToken = default);

    // резолвит ProcessKindId -> нотация -> элемент, выбранный как источник
    Task<IReadOnlyCollection<OrgStructureSourcePairs.Candidate>> GetEnabledElementCandidatesAsync(CancellationToken cancellationToken = default);

    // сигнал для eligibility («вырезать org-структуру на лету») — и ленивый расчёт выше срабатывает только при включённом
    bool IsOrgStructureSourceEnabled();
}
