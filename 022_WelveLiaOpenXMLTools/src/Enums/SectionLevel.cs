namespace WelveLia.OpenXMLTools.Enums;

/// <summary>
/// Уровень вложенности раздела
/// </summary>
public enum SectionLevel
{
    /// <summary>1 уровень</summary>
    OneLevel = 1,
    /// <summary>2 уровень</summary>
    TwoLevel = 2,
    /// <summary>3 уровень</summary>
    ThreeLevel = 3,
    /// <summary>4 уровень</summary>
    FourLevel = 4,
    /// <summary>5 уровень</summary>
    FiveLevel = 5
}
