namespace WelveLia.Domain.TaskRecorder.Enums;

/// <summary>
/// Each member is one bit, and combinations are built with |. For example, Activated |
/// DarkRecorderLicensed | DarkRecorderEnabled = 0x19 (25). HasFlag(None) is always true.
/// </summary>
[Flags]
public enum TaskRecorderLicensedMode
{
    None = 0x0,
    Activated = 0x01, //Вычислительный модуль работает
    LightRecorderLicensed = 0x02, //Есть лицензий на Лёгкий режим
    LightRecorderEnabled = 0x04, //Лёгкий режим доступен
    DarkRecorderLicensed = 0x08, //Есть лицензий на Тёмный режим
    DarkRecorderEnabled = 0x10, //Тёмный режим доступен
    TickModeEnabled = 0x20 //Тик-режим доступен
}
