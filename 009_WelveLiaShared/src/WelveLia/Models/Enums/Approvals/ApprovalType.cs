namespace WelveLia.Models.Enums.Approvals;

/// <summary>
/// Тип алгоритма согласования
/// </summary>
public enum ApprovalType
{
  /// <summary>Последовательное согласование для проекта согласования</summary>
  Sequential = 1,

  /// <summary>Последовательное согласование для проекта согласования в режиме POSITIVE_ONLY</summary>
  SequentialPositiveOnly = 2,

  /// <summary>Параллельное согласование</summary>
  Parallel = 3,
}
