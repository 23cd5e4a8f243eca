// Stand-in for the enums of the QLicenseCore licensing library (not served by any registry).
namespace QLicenseCore;

/// <summary>
/// Licence kinds. No kind is 0, so an unset value matches none.
/// </summary>
public enum PMLicenseTypes
{
    Free = 1, Standard, Pro, Professional, LicensedForEdit, Enterprise, EnterpriseAdmin, CoreLicense,
    DesignerDevelopment, EntryLevel, WelveLia, PSL, PSLC, TaskRecorder, TaskMining, ProcessMining, PMO,
    AI, AITip, ProAIHPT, HPTHero, ProHPTHero, HPTMaster, HPTRobot, HPTMonitorLight, HPTMonitorDark,
    MonitorPro, MonitorProPlus, ByCountProcessingExecution, PmfmManyFix, PmmmManyFix, OneTip, Academy,
    OneCExpert, OneCExpertPro, TipBase, TipBasePro, TipExpert, TipExpertPro, TipMaster, TipMasterPro,
    Observer, Performer, Robot, ProcessArchitect,
}

/// <summary>
/// Outcome of checking a licence; only Ok, Valid and Active stand for a good one, and none is 0.
/// </summary>
public enum LicenseStatus { Ok = 1, Valid, Active, Terminated, Exception, Tampered }

/// <summary>
/// Kinds of task-monitor licence.
/// </summary>
public enum TaskMonitorType { Light, Dark, DarkMonitor, TMLV1, TMDV1 }
