/*
 * Channel values: All is 1, Mail is 2 and Web is 3.
 */
namespace WelveLia.Domain.Common.Enums;

public enum NotificationChannel
{
    All = 1 << 0,
    Mail = 1 << 1,
    Web = 3
}
