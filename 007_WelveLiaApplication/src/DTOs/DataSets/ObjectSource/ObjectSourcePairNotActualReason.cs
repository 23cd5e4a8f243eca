using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.DTOs.DataSets.ObjectSource;

/// <summary>
/// Причина невалидности пары объект-набор данных.
/// </summary>
public enum ObjectSourcePairNotActualReason
{
    /// <summary>
    /// Values start at 1, so default(0) matches no reason.
    /// </summary>
    NotationDisabled = 1,
    ElementDisabled = 2,
}
