/*
 * Who an audit entry is attributed to: the system, which has value 0 and is the default, or the
 * current user.
 */
namespace WelveLia.Models.Enums;

public enum AuditSubject
{
    System = 0,
    CurrentUser = 1
}
