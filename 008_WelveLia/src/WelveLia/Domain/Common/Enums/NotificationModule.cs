namespace WelveLia.Domain.Common.Enums;

/// <summary>
/// Power-of-two values without a [Flags] attribute.
/// </summary>
public enum NotificationModule
{
    Map = 1,
    Monitoring = 1 << 1
}
