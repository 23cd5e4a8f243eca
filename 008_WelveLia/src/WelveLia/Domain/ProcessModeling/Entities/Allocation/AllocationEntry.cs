using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Map;

namespace WelveLia.Domain.ProcessModeling.Entities.Allocation;

/// <summary>
/// Агрегированная запись о потребности в ФОТ для процесса по конкретной орг.единице.
/// Создаётся и обновляется калькулятором при изменении схемы/FTE, а позже
/// может сосуществовать с ручными записями (с флагом третьего состояния).
/// </summary>
/// <remarks>
/// Используются только агрегированные записи для подсчёта.
/// </remarks>
public class AllocationEntry : AuditableEntity<Guid>, IConcurrencyVersion
{
    /// <summary>
    /// Id is assigned here, so a new entry has its key before it is saved.
    /// </summary>
    public AllocationEntry()
    {
        Id = Guid.NewGuid();
    }

    public required Guid MapId { get; set; }

    public Map.Map? Map { get; set; }

    /// <summary>
    /// Init-only: assigning an entry to another unit means creating a new entry.
    /// </summary>
    public required LTree OrgUnitPath { get; init; }

    public decimal FteValue { get; set; }

    public long ConcurrencyVersion { get; set; }
}
