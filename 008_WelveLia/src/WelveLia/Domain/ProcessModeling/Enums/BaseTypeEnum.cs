namespace WelveLia.Domain.ProcessModeling.Enums;

/// <summary>
/// Values run explicitly from 1 to 13. Zero matches no type, so unset values need handling.
/// </summary>
public enum BaseTypeEnum
{
    Text = 1,
    Integer = 2,
    Decimal = 3,
    /// <summary>
    /// This type is not supported for input, but is required for potential SQL queries
    /// </summary>
    Procent = 4,
    Boolean = 5,
    Date = 6,
    Time = 7,
    Multiline = 8,
    File = 9,
    Link = 10,
    Icon = 11,
    Image = 12,
    List = 13
}
