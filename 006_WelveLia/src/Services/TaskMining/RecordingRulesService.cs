/*
 * Manages recording rules in the database context: it supplies filter and structure data for
 * editing, creates, updates, enables or disables, deletes and reads rules. Each write method runs
 * in the same order: check against the database, change the tracked entity, save, broadcast
 * "PolicyUpdated" to all hub clients, then write a security audit entry. Prohibition keys are
 * passed through the prohibition checker on create and update, and keys that fail are dropped
 * without an error. The naming service supplies the module grouping and the display names used by
 * the structure and list views.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.TaskRecorder.RecordingRules;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.TaskMining;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Helpers;
using WelveLia.Hubs;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Models;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Services.TaskMining;

public class RecordingRulesService : IRecordingRulesService
{
    /// <summary>
    /// Every query and save in this class goes through this one context, so changes to entities it
    /// loaded are persisted by the next SaveChangesAsync.
    /// </summary>
    PSDatabaseContext _db;
    IRecordingRuleNamingService _namingService;
    IDateTimeProvider _dateTimeProvider;
    IHubContext<TaskRecorderHub> _hubContext;
    ISecurityAuditService _securityAuditService;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public RecordingRulesService(
        PSDatabaseContext db,
        IRecordingRuleNamingService namingService,
        IDateTimeProvider dateTimeProvider,
        IHubContext<TaskRecorderHub> hubContext,
        ISecurityAuditService securityAuditService,
        IStringLocalizer<SharedResource> localizer)
    {
        this._db = db;
        this._namingService = namingService;
        this._dateTimeProvider = dateTimeProvider;
        this._hubContext = hubContext;
        this._securityAuditService = securityAuditService;
        this._localizer = localizer;
    }

    /// <summary>
    /// Runs three separate queries. Monitors are recorders with no LinkedToMonitorId, returned as
    /// GUID-string and name pairs; departments and positions are distinct non-empty values taken
    /// from all recorders, linked ones included.
    /// </summary>
    public async Task<RecorderFilterDto> GetRecordersFilter()
    {
        var monitorsQuery = _db.TaskRecorders.Where(r => r.LinkedToMonitorId == null);

        var monitors = await monitorsQuery
            .Select(r => new IdTitleDto<string>(r.GuidIdentifier.ToString(), r.Name))
            .ToArrayAsync();

        var departments = await _db.TaskRecorders
            .Where(r => !string.IsNullOrEmpty(r.Department))
            .Select(r => r.Department!)
            .Distinct()
            .ToArrayAsync();

        var positions = await _db.TaskRecorders
            .Where(r => !string.IsNullOrEmpty(r.Position))
            .Select(r => r.Position!)
            .Distinct()
            .ToArrayAsync();


        return new RecorderFilterDto(monitors, departments, positions);
    }

    /// <summary>
    /// Builds the module tree from the naming service alone, without touching the database, by
    /// placing each prohibition key under its module's display name.
    /// </summary>
    public RecordingRuleStructureDto GetStructure(CancellationToken cancellationToken)
    {
        var allKeys = _namingService.GetAllProhibitionKeys();

        var moduleList = new List<ModePermissionDto>();

        foreach (var item in allKeys)
        {
            var moduleKey = _namingService.GetProhibitionModuleNameByKey(item.Key);
            var moduleDisplayName = _namingService.GetUnitDisplayName(moduleKey);
            var order = _namingService.GetModuleDisplayOrder(moduleKey);
            var hasException = _namingService.IsProhibitionKeyHasException(item.Key);

            // Modules are matched by display name, not by module key, so two module keys that
            // share a display name merge into one entry whose DisplayOrder comes from the first
            // key seen.
            var existingModule = moduleList.FirstOrDefault(x => x.Title == moduleDisplayName);

            if (existingModule != null)
            {
                existingModule.Permissions.Add(new ProhibitionKeyWithDisplayNameDto(item.Value, item.Key, hasException));
            }
            else
            {
                moduleList.Add(new ModePermissionDto(
                    order,
                    moduleDisplayName,
                    [new ProhibitionKeyWithDisplayNameDto(item.Value, item.Key, hasException)]));
            }
        }

        // OrderBy is stable, so modules with equal DisplayOrder keep first-seen order, and
        // permissions inside a module keep the order returned by GetAllProhibitionKeys.
        var response = new RecordingRuleStructureDto([.. moduleList.OrderBy(x => x.DisplayOrder)]);

        return response;
    }

    public async Task<Guid> CreateRule(CreateRecordingRuleDto request, CancellationToken cToken)
    {
        // Rule names must be unique across all rules; a duplicate raises ValidationException
        // before anything is built or saved.
        var isExist = await _db.RecordingRules.AnyAsync(x => x.Name == request.Name, cToken);

        if (isExist)
            throw new ValidationException(_localizer["RecordingRule.Error.NameAlreadyExists"]);

        var newRule = new RecordingRule
        {
            Name = request.Name,
            Description = request.Description,
            RecordingRuleType = RecordingRuleType.Custom,
            Enable = request.Enable,
            DateCreated = _dateTimeProvider.UtcNow,
            DateModified = _dateTimeProvider.UtcNow,
            RecordersFilters = request.RecorderFilters,
        };

        var validProhibitions = new List<RecordingRuleProhibition>();
        // A key that fails validation is skipped, so the saved rule can hold fewer prohibitions
        // than were sent; each exception is rebuilt as a new entity that carries only its filter.
        foreach (var prohibition in request.Prohibitions)
        {
            if (RecordingProhibitionChecker.IsValidProhibitionKey(RecordingRulesConstants.GetProhibitionObject(prohibition.ProhibitionKey)))
            {
                var exceptions = prohibition.Exceptions.Select(e => new RecordingProhibitionException
                {
                    ExceptionFilter = e.ExceptionFilter
                }).ToList();

                validProhibitions.Add(new RecordingRuleProhibition
                {
                    ProhibitionKey = prohibition.ProhibitionKey,
                    Exceptions = exceptions
                });
            }
        }

        newRule.Prohibitions = validProhibitions;

        _db.RecordingRules.Add(newRule);

        // The broadcast and the audit follow the save, so a failed save throws before clients are
        // notified or anything is logged.
        await _db.SaveChangesAsync(cToken);
        // Sent to every connected client with no arguments, so clients learn only that a change
        // happened.
        await _hubContext.Clients.All.SendAsync("PolicyUpdated", cToken);

        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
        {
            Action = LoggableAction.Create,
            ActionResult = AuditOperationResult.Success,
            Resource = "RecordingRule",
            ResourceId = newRule.Id.ToString(),
            Message = string.Format(_localizer["RecordingRule.Audit.Created"], newRule.Name),
            Payload = new { RuleName = newRule.Name }
        }, cToken);

        return newRule.Id;
    }

    /// <summary>
    /// Loads the rule with its prohibitions and their exceptions so the collection can be compared
    /// in memory; an unknown id throws NotFoundException before the name check runs.
    /// </summary>
    public async Task UpdateRule(Guid id, CreateRecordingRuleDto request, CancellationToken cToken)
    {
        var rule = await _db.RecordingRules
            .Include(r => r.Prohibitions)
                .ThenInclude(p => p.Exceptions)
            .FirstOrDefaultAsync(r => r.Id == id, cToken) ?? throw new NotFoundException(_localizer["RecordingRule.Error.NotFound"]);

        // The rule's own id is excluded, so saving a rule under its current name passes.
        var isNameTaken = await _db.RecordingRules
            .AnyAsync(r => r.Name == request.Name && r.Id != id, cToken);

        if (isNameTaken)
            throw new ValidationException(_localizer["RecordingRule.Error.NameAlreadyExists"]);

        rule.Name = request.Name;
        rule.Description = request.Description;
        rule.Enable = request.Enable;
        // RecordingRuleType is not touched, so a Default rule stays Default even though this
        // method lets it be edited.
        rule.RecordersFilters = request.RecorderFilters;
        rule.DateModified = _dateTimeProvider.UtcNow;

        var existingKeys = rule.Prohibitions.Select(p => p.ProhibitionKey).ToList();

        var incomingPassedValidation = request.Prohibitions
            .Where(p => RecordingProhibitionChecker.IsValidProhibitionKey(RecordingRulesConstants.GetProhibitionObject(p.ProhibitionKey)))
            .ToList();

        // Example: existing keys {A, B} and valid incoming keys {B, C} give keysToRemove = {A}; B
        // keeps its row with new exceptions and C is added. An existing key sent back with an
        // invalid value is also removed, because only the valid set counts.
        var keysToRemove = existingKeys.Except(incomingPassedValidation.Select(p => p.ProhibitionKey)).ToList();

        rule.Prohibitions.RemoveAll(p => keysToRemove.Contains(p.ProhibitionKey));

        // If the request repeats a new key, the first occurrence adds it and the later one finds
        // it and replaces its exceptions, so the last occurrence's exceptions win.
        foreach (var prohibition in incomingPassedValidation)
        {
            var existingProhibition = rule.Prohibitions
                .FirstOrDefault(p => p.ProhibitionKey == prohibition.ProhibitionKey);

            if (existingProhibition != null)
            {
                // Exceptions on a kept prohibition are replaced wholesale with new entities rather
                // than matched one by one.
                existingProhibition.Exceptions = prohibition.Exceptions.Select(e => new RecordingProhibitionException
                {
                    ExceptionFilter = e.ExceptionFilter
                }).ToList();
            }
            else
            {
                rule.Prohibitions.Add(new RecordingRuleProhibition
                {
                    ProhibitionKey = prohibition.ProhibitionKey,
                    Exceptions = prohibition.Exceptions.Select(e => new RecordingProhibitionException
                    {
                        ExceptionFilter = e.ExceptionFilter
                    }).ToList()
                });
            }
        }

        await _db.SaveChangesAsync(cToken);
        await _hubContext.Clients.All.SendAsync("PolicyUpdated", cToken);

        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = "RecordingRule",
            ResourceId = rule.Id.ToString(),
            Message = string.Format(_localizer["RecordingRule.Audit.Updated"], rule.Name),
            Payload = new { RuleName = rule.Name }
        }, cToken);
    }

    /// <summary>
    /// Returns early when the status already matches, before the Default check, so asking a Default
    /// rule for its current status succeeds with no save, broadcast or audit.
    /// </summary>
    public async Task UpdateRuleStatus(Guid id, bool enable, CancellationToken cToken)
    {
        var rule = await _db.RecordingRules.FirstOrDefaultAsync(r => r.Id == id, cToken)
            ?? throw new NotFoundException(_localizer["RecordingRule.Error.NotFound"]);

        if (rule.Enable == enable)
            return;

        if (rule.RecordingRuleType == RecordingRuleType.Default)
            throw new ValidationException(_localizer["RecordingRule.Error.NotAllowedChangeStatusForSystemRule"]);

        rule.Enable = enable;
        rule.DateModified = _dateTimeProvider.UtcNow;

        await _db.SaveChangesAsync(cToken);
        await _hubContext.Clients.All.SendAsync("PolicyUpdated", cToken);

        // Chooses the audit message key from the new status.
        var operationStatus = enable ? "RecordingRule.Audit.StatusEnabled" : "RecordingRule.Audit.StatusDisabled";

        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = "RecordingRule",
            ResourceId = rule.Id.ToString(),
            Message = string.Format(_localizer[operationStatus], rule.Name),
            Payload = new { RuleName = rule.Name }
        }, cToken);
    }

    /// <summary>
    /// Default rules are refused here with BusinessValidationException, a different type from the
    /// ValidationException that UpdateRuleStatus throws for the same case.
    /// </summary>
    public async Task DeleteRule(Guid id, CancellationToken cToken)
    {
        var rule = await _db.RecordingRules.FirstOrDefaultAsync(r => r.Id == id, cToken)
            ?? throw new NotFoundException(_localizer["RecordingRule.Error.NotFound"]);

        if (rule.RecordingRuleType == RecordingRuleType.Default)
            throw new BusinessValidationException(_localizer["RecordingRule.Error.DefaultRuleCannotBeDeleted"]);

        // Name and id are copied before Remove so the audit entry written after the delete can
        // still use them.
        var ruleName = rule.Name;
        var ruleId = rule.Id.ToString();

        _db.RecordingRules.Remove(rule);

        await _db.SaveChangesAsync(cToken);
        await _hubContext.Clients.All.SendAsync("PolicyUpdated", cToken);

        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Delete,
            ActionResult = AuditOperationResult.Success,
            Resource = "RecordingRule",
            ResourceId = ruleId,
            Message = string.Format(_localizer["RecordingRule.Audit.Deleted"], ruleName),
            Payload = new { RuleName = ruleName }
        }, cToken);
    }

    /// <summary>
    /// Eagerly loads prohibitions and exceptions and maps them to DTOs, copying the recorder
    /// filters into a new list; an unknown id throws NotFoundException.
    /// </summary>
    public async Task<RecordingRuleDetailDto> GetRuleById(Guid id, CancellationToken cToken)
    {
        var rule = await _db.RecordingRules
            .Include(r => r.Prohibitions)
                .ThenInclude(p => p.Exceptions)
            .FirstOrDefaultAsync(r => r.Id == id, cToken)
            ?? throw new NotFoundException(_localizer["RecordingRule.Error.NotFound"]);

        return new RecordingRuleDetailDto(
            rule.Id,
            rule.Enable,
            rule.Name,
            rule.RecordingRuleType,
            rule.Description,
            rule.DateCreated,
            rule.RecordersFilters.ToList(),
            rule.Prohibitions.Select(p => new RecordingProhibitionDto(
                p.ProhibitionKey,
                p.Exceptions.Select(e => new RecordingRuleExceptionDto(
                    e.ExceptionFilter
                )).ToList()
            )).ToList()
        );
    }

    /// <summary>
    /// Projects each rule with only its prohibition keys, sorted by creation date oldest first,
    /// then groups the keys by module in memory.
    /// </summary>
    public async Task<List<RecordingRuleInfoDto>> GetRules(CancellationToken cancellationToken)
    {
        var rules = await _db.RecordingRules
            .Select(r => new
            {
                Id = r.Id,
                Enable = r.Enable,
                Name = r.Name,
                RecordingRuleType = r.RecordingRuleType,
                Description = r.Description,
                DateCreated = r.DateCreated,
                RecordersFilters = r.RecordersFilters,
                ProhibitionKeys = r.Prohibitions.Select(p => p.ProhibitionKey).ToList()
            })
            .OrderBy(r => r.DateCreated)
            .ToListAsync(cancellationToken);

        // The grouping calls the naming service, so it runs on the loaded list rather than in the
        // query. Example: keys k1 and k2 whose modules share display name M become {M: [name(k1),
        // name(k2)]}.
        return rules.Select(r => new RecordingRuleInfoDto(
            r.Id,
            r.Enable,
            r.Name,
            r.RecordingRuleType,
            r.Description,
            r.DateCreated,
            r.RecordersFilters.ToList(),
            r.ProhibitionKeys.GroupBy(k => _namingService.GetUnitDisplayName(_namingService.GetProhibitionModuleNameByKey(k)))
            .ToDictionary(g => g.Key, g => g.Select(_namingService.GetProhibitionKeyDisplayName).ToArray()))).ToList();
    }
}
