/*
 * Holds one LDAP user connector's settings: connection, bind credentials, search scope,
 * attribute-name overrides and optional cron scheduling. GetEntryAttribute resolves each attribute
 * name from the connector's own map, falling back to a built-in default. The extension methods
 * turn these settings into ChangedParameterRecord lists: one lists every setting of a new
 * connector, the other lists only the fields that differ between two versions. Passwords appear
 * only as asterisks of the same length. Cron settings are reported as "CronSettings <property>"
 * entries and are skipped or compared as null when absent.
 */
using WelveLia.Infrastructure.Auth.Ldap;
using WelveLia.SerializationTypes;

namespace WelveLia.DTOs.Core.Identity.UserConnector;

public sealed record LdapUserConnectorDTO(
    int Id, 
    UserConnectorDTO Connector, 
    bool IsActiveDirectory, 
    bool UseLazyLoad, 
    string Server, 
    int Port, 
    string User,
    string Password,
    string Domain,
    bool IsSsl,
    bool IsTls,
    int ProtocolVersion,
    LdapAuthTypeEnum BindType,
    string SearchBase, 
    string Query,
    int Timeout,
    Dictionary<string, string> EntryAttributes) : AbstractUserConnectorDTO(Id, Connector)
{
    /// <summary>
    /// May be null; both extension methods check for null before reading the cron fields.
    /// </summary>
    public CronSettingsDTO CronSettings { get; set; }

    /// <summary>
    /// Looks up the table's label (Item1) in EntryAttributes and returns the mapped name, or the
    /// table default (Item2) when the map is null or lacks the label. For example, with Mail and a
    /// map of {"Email": "userPrincipalName"} the result is "userPrincipalName"; with no "Email" key
    /// it is "mail". A key type not in the table makes the indexer throw KeyNotFoundException.
    /// </summary>
    public string GetEntryAttribute(EntryAttributeKeyType attributeKeyType) => EntryAttributes is not null
        && EntryAttributes.TryGetValue(_jsonSettingKeysWithDefaultValues[attributeKeyType].Item1, out string value)
        ? value
        : _jsonSettingKeysWithDefaultValues[attributeKeyType].Item2;

    /// <summary>
    /// Item1 is the label used as the key in EntryAttributes; Item2 is the attribute name used when
    /// no override exists. Name and DisplayName both default to "name".
    /// </summary>
    private static readonly Dictionary<EntryAttributeKeyType, (string, string)> _jsonSettingKeysWithDefaultValues = new()
    {
        {EntryAttributeKeyType.AccountName, ("Account name", "sAMAccountName")},
        {EntryAttributeKeyType.ObjectSID, ("ObjectSID", "objectSid")},
        {EntryAttributeKeyType.GroupMembership, ("Group membership", "memberOf")},
        {EntryAttributeKeyType.Name, ("name", "name")},
        {EntryAttributeKeyType.Mail, ("Email", "mail")},
        {EntryAttributeKeyType.DisplayName, ("Display name", "name")},
        {EntryAttributeKeyType.ObjectClass, ("Object Class", "objectclass")},
        {EntryAttributeKeyType.Person, ("User Object Class", "person")},
        {EntryAttributeKeyType.Group, ("Group Object Class", "group")},
        {EntryAttributeKeyType.Member, ("Group member", "member")}
    };
}

public static class LdapUserConnectorDtoExtension
{
    /// <summary>
    /// Compares oldDto and newDto field by field in declaration order and adds a record with the
    /// field name and old and new text for each difference. Id, Connector and EntryAttributes are
    /// not compared. Booleans and numbers become text through ToString, so IsSsl changing gives
    /// "False" and "True".
    /// </summary>
    public static IEnumerable<ChangedParameterRecord> ShowDifferenceWithDto(this LdapUserConnectorDTO oldDto, LdapUserConnectorDTO newDto)
    {
        List<ChangedParameterRecord> result = [];

        if (oldDto.IsActiveDirectory != newDto.IsActiveDirectory)
        {
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.IsActiveDirectory), oldDto.IsActiveDirectory.ToString(), newDto.IsActiveDirectory.ToString()));
        }

        if (oldDto.UseLazyLoad != newDto.UseLazyLoad)
        {
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.UseLazyLoad), oldDto.UseLazyLoad.ToString(), newDto.UseLazyLoad.ToString()));
        }

        if (oldDto.Server != newDto.Server)
        {
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.Server), oldDto.Server, newDto.Server));
        }

        if (oldDto.Port != newDto.Port)
        {
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.Port), oldDto.Port.ToString(), newDto.Port.ToString()));
        }

        if (oldDto.User != newDto.User)
        {
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.User), oldDto.User, newDto.User));
        }

        if (oldDto.Password != newDto.Password)
        {
            // The password is written as asterisks of the same length, e.g. "secret" becomes
            // "******". Two different passwords of equal length therefore show identical masks.
            // Both passwords must be non-null because Length is read on each.
            string oldPassword = new('*', oldDto.Password.Length);
            string newPassword = new('*', newDto.Password.Length);
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.Password), oldPassword, newPassword));
        }

        if (oldDto.Domain != newDto.Domain)
        {
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.Domain), oldDto.Domain, newDto.Domain));
        }

        if (oldDto.IsSsl != newDto.IsSsl)
        {
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.IsSsl), oldDto.IsSsl.ToString(), newDto.IsSsl.ToString()));
        }

        if (oldDto.IsTls != newDto.IsTls)
        {
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.IsTls), oldDto.IsTls.ToString(), newDto.IsTls.ToString()));
        }

        if (oldDto.ProtocolVersion != newDto.ProtocolVersion)
        {
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.ProtocolVersion), oldDto.ProtocolVersion.ToString(), newDto.ProtocolVersion.ToString()));
        }

        if (oldDto.BindType != newDto.BindType)
        {
            // Enum.GetName yields the member name, or null for a value that is not a defined
            // member.
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.BindType), Enum.GetName(oldDto.BindType), Enum.GetName(newDto.BindType)));
        }

        if (oldDto.SearchBase != newDto.SearchBase)
        {
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.SearchBase), oldDto.SearchBase, newDto.SearchBase));
        }

        if (oldDto.Query != newDto.Query)
        {
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.Query), oldDto.Query, newDto.Query));
        }

        if (oldDto.Timeout != newDto.Timeout)
        {
            result.Add(new ChangedParameterRecord(nameof(LdapUserConnectorDTO.Timeout), oldDto.Timeout.ToString(), newDto.Timeout.ToString()));
        }

        CronSettingsDTO oldCronSettings = oldDto.CronSettings;
        CronSettingsDTO newCronSettings = newDto.CronSettings;
        // When either side is null, the ?. reads below give null for that side. Adding or removing
        // cron settings therefore reports each property whose value differs from null.
        if (oldCronSettings != newCronSettings)
        {
            bool? oldIsEnabled = oldCronSettings?.IsEnabled;
            bool? newIsEnabled = newCronSettings?.IsEnabled;
            if (oldIsEnabled != newIsEnabled)
            {
                // The outer comparison already decides that a record is due. HandleCronChange only
                // formats the name and converts both values to text.
                HandleCronChange(oldIsEnabled, newIsEnabled, nameof(CronSettingsDTO.IsEnabled), ref result);
            }
            string oldCronTimezone = oldCronSettings?.TimeZone;
            string newCronTimezone = newCronSettings?.TimeZone;
            if (oldCronTimezone != newCronTimezone)
            {
                HandleCronChange(oldCronTimezone, newCronTimezone, nameof(CronSettingsDTO.TimeZone), ref result);
            }
            string oldCronExpression = oldCronSettings?.Expression;
            string newCronExpression = newCronSettings?.Expression;
            if (oldCronExpression != newCronExpression)
            {
                HandleCronChange(oldCronExpression, newCronExpression, nameof(CronSettingsDTO.Expression), ref result);
            }
        }

        return result;
    }

    /// <summary>
    /// Lists every setting of a newly created connector as a name and value with no old value,
    /// starting with Server, then IsActiveDirectory, UseLazyLoad, Port, and so on. The password is
    /// masked the same way as in the diff. BindType is written with ToString here rather than
    /// Enum.GetName.
    /// </summary>
    public static IEnumerable<ChangedParameterRecord> BuildInitialParameters(this LdapUserConnectorDTO newDto)
    {
        List<ChangedParameterRecord> result = 
        [
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.Server), Value = newDto.Server},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.IsActiveDirectory), Value = newDto.IsActiveDirectory.ToString()},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.UseLazyLoad), Value = newDto.UseLazyLoad.ToString()},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.Port), Value = newDto.Port.ToString()},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.User), Value = newDto.User},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.Password), Value = new string('*', newDto.Password.Length)},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.Domain), Value = newDto.Domain},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.IsSsl), Value = newDto.IsSsl.ToString()},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.IsTls), Value = newDto.IsTls.ToString()},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.ProtocolVersion), Value = newDto.ProtocolVersion.ToString()},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.BindType), Value = newDto.BindType.ToString()},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.SearchBase), Value = newDto.SearchBase},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.Query), Value = newDto.Query},
            new ChangedParameterRecord{ParameterName = nameof(LdapUserConnectorDTO.Timeout), Value = newDto.Timeout.ToString()}
        ];
        // Without cron settings, no cron entries are added. With them, all three are added under
        // the same "CronSettings <property>" names that the diff uses.
        if (newDto.CronSettings is not null)
        {
            result.Add(new ChangedParameterRecord{ParameterName = $"{nameof(LdapUserConnectorDTO.CronSettings)} {nameof(CronSettingsDTO.IsEnabled)}", Value = newDto.CronSettings.IsEnabled.ToString()});
            result.Add(new ChangedParameterRecord{ParameterName = $"{nameof(LdapUserConnectorDTO.CronSettings)} {nameof(CronSettingsDTO.TimeZone)}", Value = newDto.CronSettings.TimeZone});
            result.Add(new ChangedParameterRecord { ParameterName = $"{nameof(LdapUserConnectorDTO.CronSettings)} {nameof(CronSettingsDTO.Expression)}", Value = newDto.CronSettings.Expression });
        }
        return result;
    }

    /// <summary>
    /// Adds one record named "CronSettings " plus propertyName, with null values kept as null text.
    /// For example, a TimeZone going from null to "UTC" gives ("CronSettings TimeZone", null,
    /// "UTC").
    /// </summary>
    private static void HandleCronChange(object oldValue, object newValue, string propertyName, ref List<ChangedParameterRecord> result)
    {
        if (oldValue != newValue)
        {
            result.Add(new ChangedParameterRecord(
                $"{nameof(LdapUserConnectorDTO.CronSettings)} {propertyName}",
                oldValue?.ToString(),
                newValue?.ToString()
            ));
        }
    }
}
