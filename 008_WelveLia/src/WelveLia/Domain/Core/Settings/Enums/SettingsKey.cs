/*
 * Keys naming each settings section; implicit values follow declaration order from zero.
 */
namespace WelveLia.Domain.Core.Settings.Enums
{
    public enum SettingsKey
    {
        ldap,
        adusersimport,
        passwordpolicy,
        securitylogs,
        adlogin,
        /// <summary>
        /// Pinned to 6 while adlogin is 4, so value 5 is unused and allocation continues at 7, with
        /// each later member one higher.
        /// </summary>
        failedaccess = 6,
        allocation,
        agreement,
        taskmonitor,
        chatAi,
        tokenlifetime,
        processmining,
        mail,
        securityrules,
        maptrails,
        loginpage,
        number,
        StorageCapacity,
        UxAnalysis,
        ProcessRegistry,
        AuditArchiving,
        AiSettings,
        AiAssistant,
        // Keys the settings service stores that no earlier member names.
        ProcessModelReturnByFieldId,
        TmDepartment,
        TaskMiningSettings,
        RedmineApi,
        ProcessColumnSettings,
        AccessBlockSound,
        ArchiveProcessModule
    }
}
