namespace WelveLia.Projections.Models.Properties;

/// <summary>
/// Статус эффективного свойства.
/// </summary>
public enum EffectivePropertyStatus
{
    /// <summary>
    /// Starts at 1, so default(EffectivePropertyStatus) matches no member.
    /// </summary>
    Ok = 1,
    Expired = 2,
    Error = 3
}
