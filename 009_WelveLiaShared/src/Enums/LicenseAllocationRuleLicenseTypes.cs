using System;

namespace WelveLia.Shared.Enums;

/// <summary>
/// Правило предоставления одной или совокупности типов лицензий пользователю
/// </summary>
[Flags]
public enum LicenseAllocationRuleLicenseTypes
{
    /// <summary>
    /// PRO лицензия выделенной фиксации пользователям
    /// </summary>
    StandardPro = 1,

    /// <summary>
    /// BASE лицензия выделенной фиксации пользователям
    /// </summary>
    StandardBase = 2,

    /// <summary>
    /// PRO лицензия конкурентной фиксации пользователям
    /// </summary>
    ConcurrentPro = 4,

    /// <summary>
    /// BASE лицензия конкурентной фиксации пользователям
    /// </summary>
    ConcurrentBase = 8,

    /// <summary>
    /// Лицензии по ролям: ProcessArchitect, Observer, Performer, Robot
    /// </summary>
    Enterprise = 16,
    Personal = 32,
    Professional = 64,
    Robot = 128,
}
