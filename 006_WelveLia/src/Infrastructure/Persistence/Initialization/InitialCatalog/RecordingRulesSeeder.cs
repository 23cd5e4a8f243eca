/*
 * Creates one default recording rule from the stored default data-collection rules, and only if no
 * rule of type Default exists yet. InitializeAsync stores the context in Db, picks the first
 * default data-collection rule for each of the Dialog, Dark and Tick modes, and turns their
 * disabled flags into prohibitions through BuildDefaultProhibitions. SeedScreenshotRuleAsync may
 * add a second rule that prohibits screenshots for monitors whose own dialog rules already disable
 * them. Both rules are only added to the context, and the one SaveChangesAsync at the end of
 * InitializeAsync stores them together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Resources;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;
using Constants = WelveLia.Shared.Constants.RecordingRulesConstants;

namespace WelveLia.Infrastructure.Persistence.Initialization.InitialCatalog;

public class RecordingRulesSeeder : CustomSeeder, ICustomSeeder
{
    /// <summary>
    /// A single shared instance that matches these process names; ProhibitWithRdpException attaches
    /// it as the exception to each baseline prohibition.
    /// </summary>
    private static readonly PolicyFilter RemoteDesktopProcessFilter = new()
    {
        Type = PolicyFilterType.ProcessName,
        Operator = PolicyFilterOperator.Equals,
        Equal = ["mstsc", "wfica32", "Receiver", "SelfService"]
    };

    public RecordingRulesSeeder(
        ILogger<RecordingRulesSeeder> logger,
        PSDatabaseContext dbContext,
        IServiceProvider serviceProvider,
        ISystemStaticRulesService staticRulesService,
        IStringLocalizer<SharedResource> localizerShared)
        : base(logger, dbContext, serviceProvider, staticRulesService, localizerShared)
    {
        // Sets the Priority inherited from CustomSeeder; PropertyTemplateSeeder sets 12.
        Priority = 500;
    }

    public override async Task InitializeAsync(PSDatabaseContext dbContext, CancellationToken cancellationToken)
    {
        // Db must be set here because SeedScreenshotRuleAsync reads it rather than the parameter.
        Db = dbContext;

        // This guard covers the whole seeder, so once a Default rule exists the screenshot rule is
        // not created either.
        var hasDefaultRule = await Db.RecordingRules
            .AnyAsync(r => r.RecordingRuleType == RecordingRuleType.Default, cancellationToken);

        if (hasDefaultRule)
            return;

        Logger.LogInformation("RecordingRulesSeeder: начало инициализации правил сбора данных");

        var systemRules = await Db.DataCollectionRules
            .Where(r => r.DefaultRule)
            .ToListAsync(cancellationToken);

        // If a mode has several default rules only the first is used; a missing one gives null and
        // its flags are skipped.
        var dialogRule = systemRules.FirstOrDefault(r => r.Mode == TaskRecorderMode.Dialog);
        var activityRule = systemRules.FirstOrDefault(r => r.Mode == TaskRecorderMode.Dark);
        var tickRule = systemRules.FirstOrDefault(r => r.Mode == TaskRecorderMode.Tick);

        var prohibitions = BuildDefaultProhibitions(dialogRule, activityRule, tickRule);

        var defaultRecordingRule = new RecordingRule
        {
            Name = "Системные настройки сбора данных мониторов",
            RecordingRuleType = RecordingRuleType.Default,
            Enable = true,
            RecordersFilters = [],
            DateCreated = DateTime.UtcNow,
            Prohibitions = prohibitions
        };

        // The rule is only tracked here; it is written together with any screenshot rule by
        // SaveChangesAsync below.
        Db.RecordingRules.Add(defaultRecordingRule);

        await SeedScreenshotRuleAsync(cancellationToken);

        await Db.SaveChangesAsync(cancellationToken);
        Logger.LogInformation("RecordingRulesSeeder: инициализация завершена");
    }

    private static List<RecordingRuleProhibition> BuildDefaultProhibitions(
        DataCollectionRule? dialogRule,
        DataCollectionRule? activityRule,
        DataCollectionRule? tickRule)
    {
        // These seven prohibitions are always present, each excepting the listed remote-desktop
        // processes.
        var prohibitions = new List<RecordingRuleProhibition>
        {
            ProhibitWithRdpException(Constants.ProhibitionKeys.Dialog.RecordMouseActionType),
            ProhibitWithRdpException(Constants.ProhibitionKeys.Dialog.RecordScrollActionType),
            ProhibitWithRdpException(Constants.ProhibitionKeys.Dialog.KeyboardInput),

            ProhibitWithRdpException(Constants.ProhibitionKeys.Activity.RecordMouseActionType),
            ProhibitWithRdpException(Constants.ProhibitionKeys.Activity.RecordScrollActionType),
            ProhibitWithRdpException(Constants.ProhibitionKeys.Activity.KeyboardInput),

            ProhibitWithRdpException(Constants.ProhibitionKeys.Tick.RecordMouseActionType)
        };

        // Each false flag adds a plain prohibition without exceptions. Scroll and keyboard keys
        // are already in the baseline, so for example MouseWheelAction false puts
        // Dialog.RecordScrollActionType in the list twice, once with the exception and once
        // without.
        if (dialogRule is not null)
        {
            if (!dialogRule.MouseWheelAction)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Dialog.RecordScrollActionType));

            if (!dialogRule.Screenshot)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Dialog.Screenshot));

            if (!dialogRule.ScreenshotAreaFrame)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Dialog.ElementFrameOnScreenshot));

            if (!dialogRule.InputKeyboard)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Dialog.KeyboardInput));

            if (!dialogRule.HashInputKeyboard)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Dialog.HashKeyboardInput));

            // These two keys are not scoped to a mode, so only the dialog rule decides them.
            if (!dialogRule.WebActivities)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.UsingWebExtension));

            if (!dialogRule.SapEnable)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.UsingSapProvider));
        }

        if (activityRule is not null)
        {
            if (!activityRule.MouseWheelAction)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Activity.RecordScrollActionType));

            if (!activityRule.ProcessName)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Activity.ProcessName));

            if (!activityRule.ExecutablePath)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Activity.ExecutablePath));

            if (!activityRule.VersionApp)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Activity.AppVersion));

            if (!activityRule.ActiveWindow)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Activity.ActiveWindow));

            if (!activityRule.CpuUsage)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Activity.CpuUsage));

            if (!activityRule.MemoryUsage)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Activity.MemoryUsage));

            if (!activityRule.InputKeyboard)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Activity.KeyboardInput));

            if (!activityRule.HashInputKeyboard)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Activity.HashKeyboardInput));
        }

        // The tick rule has no keyboard or scroll checks; only its baseline mouse prohibition
        // exists.
        if (tickRule is not null)
        {
            if (!tickRule.ProcessName)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Tick.ProcessName));

            if (!tickRule.ExecutablePath)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Tick.ExecutablePath));

            if (!tickRule.VersionApp)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Tick.AppVersion));

            if (!tickRule.ActiveWindow)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Tick.ActiveWindow));

            if (!tickRule.CpuUsage)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Tick.CpuUsage));

            if (!tickRule.MemoryUsage)
                prohibitions.Add(Prohibit(Constants.ProhibitionKeys.Tick.MemoryUsage));
        }

        return prohibitions;
    }

    /// <summary>
    /// Picks monitors having a non-default Dialog rule with Screenshot false and builds one rule
    /// that prohibits screenshots for them. It never saves; the caller's SaveChangesAsync does.
    /// </summary>
    private async Task SeedScreenshotRuleAsync(CancellationToken cancellationToken)
    {
        var monitorsWithDisabled = await Db.TaskRecorders
            .Include(r => r.DataCollectionRules)
            .Where(r => r.DataCollectionRules.Any(rule => rule.Mode == TaskRecorderMode.Dialog && !rule.DefaultRule && !rule.Screenshot))
            .ToListAsync(cancellationToken);

        // With no such monitors nothing is added.
        if (monitorsWithDisabled.Count == 0)
            return;

        // Monitors are identified by GuidIdentifier as strings, for example three matching
        // monitors give a three-item Equal list.
        var monitorIds = monitorsWithDisabled
            .Select(r => r.GuidIdentifier.ToString())
            .ToList();

        Logger.LogInformation(
            "RecordingRulesSeeder: создание правила отключения скриншотов для {Count} мониторов",
            monitorIds.Count);

        var screenshotProhibitionRule = new RecordingRule
        {
            Name = "Отключена запись скриншотов",
            RecordingRuleType = RecordingRuleType.RecordingMonitors,
            Enable = true,
            DateCreated = DateTime.UtcNow,
            RecordersFilters =
            [
                new PolicyFilter
                {
                    // The rule applies only to monitors whose identifier equals one of the
                    // collected values.
                    Type = PolicyFilterType.RecordingMonitor,
                    Operator = PolicyFilterOperator.Equals,
                    Equal = monitorIds
                }
            ],
            Prohibitions =
            [
                Prohibit(Constants.ProhibitionKeys.Dialog.Screenshot)
            ]
        };

        Db.RecordingRules.Add(screenshotProhibitionRule);
    }

    /// <summary>
    /// Converts the key with GenerateKey and adds a single exception that wraps
    /// RemoteDesktopProcessFilter.
    /// </summary>
    private static RecordingRuleProhibition ProhibitWithRdpException(
        RecordingRulesConstants.CreateRecordingProhibition key) => new()
        {
            ProhibitionKey = key.GenerateKey(),
            Exceptions = new List<RecordingProhibitionException>(1)
            {
                new() { ExceptionFilter = RemoteDesktopProcessFilter }
            }
        };

    /// <summary>
    /// Same key conversion as ProhibitWithRdpException, but with no exceptions.
    /// </summary>
    private static RecordingRuleProhibition Prohibit(
        RecordingRulesConstants.CreateRecordingProhibition key) => new()
        {
            ProhibitionKey = key.GenerateKey()
        };
}
