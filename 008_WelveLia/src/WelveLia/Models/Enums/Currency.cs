namespace WelveLia.Models.Enums;

/// <summary>
/// Валюта для тарифоа для автоматизаций.
/// </summary>
public enum Currency
{
    /// <summary>
    /// Numbering starts at 1, so 0 is not a currency.
    /// </summary>
    RUB = 1,
    USD = 2,
}
