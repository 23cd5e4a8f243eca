using WelveLia.Shared.Enums;

namespace WelveLia.Shared.Interfaces.Services;

/// <summary>
/// Step names the ImportUserOperationEnum stage that this result belongs to.
/// </summary>
public interface IResultStepUsersStrategy
{
    /// <summary>
    /// Текущий шаг.
    /// </summary>
    ImportUserOperationEnum Step { get; }

    /// <summary>
    /// Признак завершенного метода
    /// </summary>
    bool IsComplete { get; }
}
