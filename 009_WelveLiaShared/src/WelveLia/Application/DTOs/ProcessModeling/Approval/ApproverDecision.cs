namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
/// Решение согласующего по согласованию.
/// 1 — Agreed (согласовано);
/// 2 — Rejected (отказано);
/// 3 - Pending (ожидает ответ);
/// 4 - WaitingInQueue (ожидает в очереди согласования);
/// </summary>
public enum ApproverDecision
{
  /// <summary>Согласовано.</summary>
  Agreed = 1,

  /// <summary>Отказано.</summary>
  Rejected = 2,

  /// <summary>Ожидает ответ.</summary>
  Pending = 3,

  /// <summary>Ожидает своей очереди на согласование</summary>
  WaitingInQueue = 4
}
