/*
 * Numbers the LDAP attribute and object-class keys that the user connector works with, from
 * account name to group member.
 */
namespace WelveLia.DTOs.Core.Identity.UserConnector;

public enum EntryAttributeKeyType
{
    AccountName = 0,
    ObjectSID = 1,
    GroupMembership = 2,
    Name = 3, // CN
    Mail = 4,
    DisplayName = 5,

    ObjectClass = 6,
    Person = 7,
    Group = 8,
    Member = 9
}
