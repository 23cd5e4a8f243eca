/*
 * Connector kinds; values start at 1, so Ldap is 2 and OpenId is 3.
 */
namespace WelveLia.Domain.Common.Enums;

public enum ConnectorType
{
    LocalGroup = 1,
    Ldap,
    OpenId
}
