/*
 * Supplies the default attribute choices offered for LDAP and OpenID user connectors, each entry
 * pairing a display label with the attribute name it maps to.
 */
using WelveLia.SerializationTypes.UserConnector;

namespace WelveLia.Helpers;

/// <summary>
/// Both properties are expression-bodied, so every read builds a new EntryAttributes with a new
/// list. Changing a returned list therefore never affects later reads.
/// </summary>
public static class EntryAttributesHelper
{
    /// <summary>
    /// Standard values for LDAP fields to display in the FE Drowdowns
    /// </summary>
    public static EntryAttributes LdapEntryAttributes => new()
    {
        Data = new List<EntryAttribute>()
            {
                new EntryAttribute(){Label = "Display name", Value = "name"},
                new EntryAttribute(){Label = "Email", Value = "mail"},
                new EntryAttribute(){Label = "Account name", Value = "sAMAccountName"},
                new EntryAttribute(){Label = "ObjectSID", Value = "objectSid"},
                new EntryAttribute(){Label = "Group membership", Value = "memberof"},
                new EntryAttribute(){Label = "Object Class", Value = "objectclass"},
                new EntryAttribute(){Label = "User Object Class", Value = "person"},
                new EntryAttribute(){Label = "Group Object Class", Value = "group"},
            },
    };
    /// <summary>
    /// Standard values for OpenID fields to display in the FE Drowdowns
    /// </summary>
    public static EntryAttributes OpenIdEntryAttributes => new()
    {
        Data = new List<EntryAttribute>()
            {
                new EntryAttribute(){Label = "preferred_username", Value = "preferred_username"},
                new EntryAttribute(){Label = "email", Value = "mail"},
            },
    };
}
