/*
 * Names the security-audit actions the app can record: user and group changes, licence handling,
 * settings edits, sharing, access rules and sign-in events. Each member carries a Description
 * label that code reading System.ComponentModel.DescriptionAttribute can show in place of the
 * member name.
 */
using System.ComponentModel;

namespace WelveLia.Domain.Core.Audit.Enums;

/// <summary>
/// No member sets a value, so each number is its position counting from 0: UserCreated is 0 and
/// UserChangedPassword is 7. Wherever the number is stored, inserting, removing or reordering
/// members changes what existing records mean, so new actions go at the end.
/// </summary>
public enum SecurityLoggableAction
{
    /// <summary>
    /// Editing a Description changes only the label text. The member's number stays its position.
    /// </summary>
    [Description("User created")] UserCreated,
    /// <summary>
    /// UserEdited is 1 and UserDeleted is 2. The (local) labels set them apart from the AD actions
    /// at 4 and 5.
    /// </summary>
    [Description("User edited (local)")] UserEdited,
    [Description("User deleted (local)")] UserDeleted,

    /// <summary>
    /// Putting the attribute on its own line does not change the numbering: NewUsersImportedFromAD
    /// is still 3.
    /// </summary>
    [Description("New users imported from AD")]
    NewUsersImportedFromAD,

    [Description("Users updated from AD")] UsersUpdatedFromAD,
    [Description("User deleted (AD)")] UserDeletedAD,
    /// <summary>
    /// Value 6 is the change made by an administrator. It is a separate member from
    /// UserChangedPassword at 7.
    /// </summary>
    [Description("User’s password changed by administrator")] UserPasswordChangedByAdministrator,

    [Description("User changed password")] UserChangedPassword,
    /// <summary>
    /// Group actions run from 8 to 10 for local groups and from 11 to 13 for AD groups.
    /// </summary>
    [Description("Group created (local)")] GroupCreated,
    [Description("Group edited (local)")] GroupEdited,
    [Description("Group deleted (local)")] GroupDeleted,
    [Description("Group created (AD)")] GroupCreatedAD,
    [Description("Group edited (AD)")] GroupEditedAD,
    [Description("Group deleted (AD)")] GroupDeletedAD,
    /// <summary>
    /// These member names spell Licence, while their labels spell License, so a lookup by name must
    /// use the spelling as written. LicenceUploaded is 14 and LicenceCollected is 15.
    /// </summary>
    [Description("License uploaded")] LicenceUploaded,
    [Description("License collected")] LicenceCollected,
    /// <summary>
    /// ProLicencesAllocated is 16. The concurrent allocations and revocations follow at 17 to 20,
    /// before ProLicencesRevoked at 21.
    /// </summary>
    [Description("Pro licence(s) allocated")] ProLicencesAllocated,
    [Description("Concurrent Pro license allocated")] ConcurrentProLicenseAllocated,
    [Description("Concurrent Base license allocated")] ConcurrentBaseLicenseAllocated,
    [Description("Concurrent Pro license(s) revoked")] ConcurrentProLicenseRevoked,
    [Description("Concurrent Base license(s) revoked")] ConcurrentBaseLicenseRevoked,
    [Description("Pro licence(s) revoked")] ProLicencesRevoked,
    [Description("Base licence(s) allocated")] BaseLicencesAllocated,
    [Description("Base licence(s) revoked")] BaseLicencesRevoked,
    /// <summary>
    /// DirectoryCreated is 24. The settings actions run from LdapConnectionSet at 27 to
    /// TokenSettingsSet at 34.
    /// </summary>
    [Description("Directory created")] DirectoryCreated,
    [Description("Applications exported")] ApplicationsExported,
    [Description("Applications imported")] ApplicationsImported,
    [Description("LDAP connection set")] LdapConnectionSet,
    [Description("Password policy set")] PasswordPolicySet,
    [Description("Logs lifetime set")] LogsLifetimeSet,
    [Description("SSO enabled")] SSOEnabled,
    [Description("SSO disabled")] SSODisabled,
    [Description("Maps URL set")] MapsURLSet,
    [Description("Failed login restriction settings")] FailedLoginRestrictionSettingsSet,
    [Description("Token settings set")] TokenSettingsSet,
    /// <summary>
    /// Security rule create, edit and delete are 35 to 37. SecurityRulesChanged is a separate
    /// member at 52.
    /// </summary>
    [Description("Security rule created")] SecurityRuleCreated,
    [Description("Security rule edited")] SecurityRuleEdited,
    [Description("Security rule deleted")] SecurityRuleDeleted,
    [Description("Appsettings.json file edited")] AppsettingsJsonFileEdited,
    [Description("Data sources exported")] DataSourcesExported,
    [Description("Data sources imported")] DataSourcesImported,
    [Description("Data sets exported")] DataSetsExported,
    [Description("Data sets imported")] DataSetsImported,

    /// <summary>
    /// Login is 43 and Logout is 44, directly after DataSetsImported at 42.
    /// </summary>
    [Description("Login")] Login,
    [Description("Logout")] Logout,
    /// <summary>
    /// The label reads Allocation while the member is named AllocationSet, with value 45.
    /// </summary>
    [Description("Allocation")] AllocationSet,
    [Description("Task Monitor")] TaskMonitor,
    /// <summary>
    /// Keep the lowercase names as they stand. A rename changes the member's name text but not its
    /// number.
    /// </summary>
    [Description("Agreement")] agreement,
    [Description("Chat AI")] chatAi,

    /// <summary>
    /// LdapConnectionCreated is 49 and LdapConnectionEdited is 50. Both are distinct from
    /// LdapConnectionSet at 27.
    /// </summary>
    [Description("Ldap connector created")]
    LdapConnectionCreated,

    [Description("Ldap connector edited")] LdapConnectionEdited,
    [Description("Process Mining")] ProcessMining,
    [Description("Security rules changed")] SecurityRulesChanged,
    [Description("Mail (SMTP)")] Mail,
    [Description("Process numbering change")]
    ProcessNumbering,
    [Description("License blocked")] LicenseBlocked,
    [Description("Storage Capacity")] StorageCapacity,
    /// <summary>
    /// Share access granted, revoked and changed are 57 to 59, and ShareAccessEditRequest is 61.
    /// </summary>
    [Description("Share access granted")] ShareAccessGranted,
    [Description("Share access revoked")] ShareAccessRevoked,
    [Description("Share access changed")] ShareAccessChanged,
    [Description("UX Analisys")] UxAnalysis,

    [Description("Share access edit request")]
    ShareAccessEditRequest,

    [Description("Process Registry")] ProcessRegistry,
    [Description("Task Recorder data collection settings changed")] TaskRecorderDataCollectionChanged,
    /// <summary>
    /// Access rule create, change and remove are 64 to 66.
    /// </summary>
    [Description("Access rule created")] AccessRuleCreated,
    [Description("Access rule changed")] AccessRuleChanged,
    [Description("Access rule removed")] AccessRuleRemoved,
    [Description("Audit Log Archivation")] AuditLogArchivation,

    /// <summary>
    /// Value 68. Its label ties this action to the revocation of expired personal access tokens.
    /// </summary>
    [Description("Expired Personal Access Tokens was revoked")]
    PersonalAccessTokensRevoked,

    [Description("UX Metrics Export")] UxMetricsExport,
    [Description("Project blocked")] ProjectBlocked,
    [Description("Project unblocked")] ProjectUnblocked,
    [Description("Process mining license expired")] ProcessMiningLicenseExpired,
    [Description("Process mining license activated")] ProcessMiningLicenseActivated,
    /// <summary>
    /// Value 74; the members after it follow on from 75.
    /// </summary>
    [Description("UX metrics quarter creation")] UxMetricsQuarterCreation,
    /// <summary>
    /// Error is 75 and LicenseUpdated is 76.
    /// </summary>
    [Description("Error")] Error,
    [Description("License updated")] LicenseUpdated,
    /// <summary>
    /// The Float suffix in these names matches the (concurrent) label, and Assigned matches
    /// (assigned). The four members take 77 to 80.
    /// </summary>
    [Description("Tasks license allocated (concurrent)")] TasksLicenseAllocatedFloat,
    [Description("Tasks license allocated (assigned)")] TasksLicenseAllocatedAssigned,
    [Description("PS license allocated (concurrent)")] PSLicenseAllocatedFloat,
    [Description("PS license allocated (assigned)")] PSLicenseAllocatedAssigned,
    [Description("User license info updated")] UpdateUserLicenseInfo,
    [Description("Business process license ended")] BusinessProcessLicenseEnded,
    [Description("Business process license restored")] BusinessProcessLicenseRestored,
    [Description("Token expired")] TokenExpired,
    /// <summary>
    /// The settings-change actions are 85 to 89, with TmDepartment following at 90.
    /// </summary>
    [Description("Task mining settings changed")] ChangeTaskMiningSettings,
    [Description("Redmine API settings changed")] ChangeRedmineApiSettings,
    [Description("Process model return-by-field settings changed")] ChangeProcessModelReturnByFieldIdSettings,
    [Description("Common settings changed")] ChangeCommonSettings,
    [Description("Access block sound changed")] ChangeAccessBlockSound,
    [Description("Task mining department changed")] TmDepartment,
    /// <summary>
    /// Name and label differ here: LicenseRemoved, value 91, is labelled PS license revoked
    /// (assigned). Code that matches by name and code that matches by label therefore see different
    /// text.
    /// </summary>
    [Description("PS license revoked (assigned)")] LicenseRemoved,
    [Description("PS concurrent license revoked (assigned)")] LicenseConcurrentRemoved,
    [Description("PS license revoked (concurrent)")] LicenseSummaryRemoved,
    [Description("PS concurrent license revoked (concurrent)")] ConcurrentLicenseSummaryRemoved,
    /// <summary>
    /// This is the last member, at value 95, so the next new action takes 96.
    /// </summary>
    [Description("License collected, session kept")] LicenseCollectedNoRestart
}
