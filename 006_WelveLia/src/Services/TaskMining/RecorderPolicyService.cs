/*
 * Builds the recording policy and the active-rule list for one task recorder. The recorder is
 * loaded as a RecorderDto, and each rule's recorder-type filters are checked against it in memory.
 * Prohibitions of the matching rules are then loaded. MargeProhibitions collapses prohibitions
 * that share a key. ConstructRecorderPolicy then sorts them into per-module restrictions or
 * switched-off general settings.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.TaskRecorder.RecordingRules;
using WelveLia.Application.Interfaces.TaskMining;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Core.AccessRules;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Models;

namespace WelveLia.Services.TaskMining
{
    public class RecorderPolicyService
    {
        private readonly PSDatabaseContext _db;
        private readonly IRecordingRuleNamingService _namingService;

        public RecorderPolicyService(PSDatabaseContext db, IRecordingRuleNamingService namingService) {
            _db = db;
            _namingService = namingService;
        }

        public async Task<RecorderPolicyDto> GetRecorderPolicyByIdAsync(int recorderId, CancellationToken cancellationToken = default) {
            // FirstAsync throws when no recorder has the given id.
            var recorder = (await _db.TaskRecorders.Where(r => r.Id == recorderId).Select(r => new RecorderDto(r.GuidIdentifier.ToString(), r.Department, r.Position)).FirstAsync(cancellationToken));
            // Only each rule's id and filters are fetched, and matching runs in memory because
            // IsFilterMatchRecorder compiles delegates that cannot be translated to SQL.
            Guid[] ruleIdsWhichIncludeRecorder = (await _db.RecordingRules.Select(r => new {
                Id = r.Id,
                RecordersFilters = r.RecordersFilters }).ToArrayAsync()).Where(p => IsFilterMatchRecorder(p.RecordersFilters.Where(f => f.Type == PolicyFilterType.Recorder), recorder)).Select(p => p.Id).ToArray();

            // Exceptions are included because both merging and scope selection read them.
            var mergedProhibitions = MargeProhibitions(await _db.RecordingRuleProhibitions
                .Where(p => _db.RecordingRules.Any(r => r.Id == p.RecordingRuleId && ruleIdsWhichIncludeRecorder.Contains(r.Id)))
                .Include(p => p.Exceptions)
                .ToListAsync(cancellationToken));

            return ConstructRecorderPolicy(mergedProhibitions);
        }

        /// <summary>
        /// Looks up the recorder by GUID, and only rules owning at least one prohibition are
        /// fetched. A rule whose filters match but which prohibits nothing is therefore not listed,
        /// and the second list of the result is always empty.
        /// </summary>
        public async Task<RecorderActiveRulesDto> GetActiveRulesAsync(Guid recorderId, CancellationToken cancellationToken = default) {
            var recorder = await _db.TaskRecorders.Where(r => r.GuidIdentifier == recorderId).Select(r => new RecorderDto(r.GuidIdentifier.ToString(), r.Department, r.Position)).FirstAsync(cancellationToken);

            var result = await _db.RecordingRules.Select(p => new {
                p.Id,
                p.Name,
                p.RecordersFilters
            })
                .Where(p => _db.RecordingRuleProhibitions.Any(prohibition => prohibition.RecordingRuleId == p.Id))
                .ToArrayAsync(cancellationToken);

            var matchingRuleIds = result.Where(p => IsFilterMatchRecorder(p.RecordersFilters.Where(f => f.Type == PolicyFilterType.Recorder), recorder)).Select(p => p.Id).ToArray();

            return new RecorderActiveRulesDto(result.Where(p => matchingRuleIds.Contains(p.Id)).Select(p => new ActiveRuleItemDto(p.Id, p.Name)).ToList(), []);
        }

        /// <summary>
        /// Prohibitions outside the "General" module become restrictions, grouped by module name
        /// and then by setting name. Prohibitions inside "General" instead switch off a flag in
        /// RecorderSettingsDto; General keys not listed in the switch are ignored.
        /// </summary>
        public RecorderPolicyDto ConstructRecorderPolicy(List<RecordingRuleProhibition> mergedProhibitions) {
            var moduleRestrictions = new Dictionary<string, Dictionary<string, RecordingRestrictionDto>>();
            var moduleSettings = new RecorderSettingsDto();

            foreach (var prohibition in mergedProhibitions) {
                var moduleName = _namingService.GetProhibitionModuleNameByKey(prohibition.ProhibitionKey);

                if (moduleName != "General") {
                    var prohibitionName = _namingService.GetProhibitionKeySetting(prohibition.ProhibitionKey);

                    if (moduleRestrictions.TryGetValue(moduleName, out var moduleRestrecting)) {
                        // If a module already holds this setting name, the first prohibition seen
                        // wins and this one is dropped.
                        if (!moduleRestrecting.TryGetValue(prohibitionName, out var prohibitionsRestrecting)) {
                            // A prohibition with exceptions gets Partial scope and carries their
                            // filters; one with none gets Full.
                            var scope = prohibition.Exceptions.NotEmpty() ? RestrictionScope.Partial : RestrictionScope.Full;
                            var exceptions = prohibition.Exceptions.Select(e => e.ExceptionFilter).ToArray();
                            moduleRestrecting.Add(prohibitionName, new RecordingRestrictionDto(scope, exceptions));
                        }
                    }
                    else {
                        var scope = prohibition.Exceptions.NotEmpty() ? RestrictionScope.Partial : RestrictionScope.Full;
                        var exceptions = prohibition.Exceptions.Select(e => e.ExceptionFilter).ToArray();
                        var d = new Dictionary<string, RecordingRestrictionDto> { { prohibitionName, new RecordingRestrictionDto(scope, exceptions) } };
                        moduleRestrictions.Add(moduleName, d);
                    }
                }
                else if (moduleName == "General") {
                    var key = _namingService.GetProhibitionKeySetting(prohibition.ProhibitionKey);
                    switch (key) {
                        case "RequireAdminRightsForExit":
                            moduleSettings.RequiringAdminRightsForExit = false;
                            break;
                        case "ShowNotifications":
                            moduleSettings.ShowNotification = false;
                            break;
                        case "UsingWebExtension":
                            moduleSettings.UsingWebExtension = false;
                            break;
                        case "UsingSapProvider":
                            moduleSettings.UsingSapProvider = false;
                            break;
                    }
                }
            }

            return new RecorderPolicyDto(1, moduleRestrictions, moduleSettings);
        }

        /// <summary>
        /// Collapses prohibitions sharing a ProhibitionKey into the first one met, changing that
        /// entity's Exceptions list in place. Exceptions are concatenated only while both sides
        /// have some; otherwise the kept list is cleared, which means a full prohibition. It then
        /// stays full, because the emptied list fails the next NotEmpty check. Example: key K with
        /// [a] then [b] gives [a, b]; [a], then none, then [c] gives none.
        /// </summary>
        public static List<RecordingRuleProhibition> MargeProhibitions(List<RecordingRuleProhibition> prohibitions) {
            var margeSettings = new Dictionary<string, RecordingRuleProhibition>();

            foreach (var prohibition in prohibitions) {
                if (margeSettings.TryGetValue(prohibition.ProhibitionKey, out var itemSettings)) {
                    if (itemSettings.Exceptions.NotEmpty() && prohibition.Exceptions.NotEmpty())
                        itemSettings.Exceptions.AddRange(prohibition.Exceptions);
                    else itemSettings.Exceptions.Clear();
                }
                else {
                    margeSettings.Add(prohibition.ProhibitionKey, prohibition);
                }
            }

            return margeSettings.Values.ToList();
        }

        /// <summary>
        /// An empty filter set matches every recorder; otherwise every filter must hold. Each
        /// filter is compiled anew on every call.
        /// </summary>
        public static bool IsFilterMatchRecorder(IEnumerable<PolicyFilter> filters, RecorderDto recorder) {
            return filters.IsEmpty() || filters.All(f => ConstructPredicate<RecorderDto>(f).Compile().Invoke(recorder));
        }

        /// <summary>
        /// The member name comes from AccessPolicyService.DefineFieldName, based on the filter type
        /// and operator. Expression.PropertyOrField throws ArgumentException if T has no member of
        /// that name.
        /// </summary>
        private static System.Linq.Expressions.Expression<Func<T, bool>> ConstructPredicate<T>(PolicyFilter filter) {
            var param = System.Linq.Expressions.Expression.Parameter(typeof(T), "p");
            var fieldAccess = System.Linq.Expressions.Expression.PropertyOrField(param, AccessPolicyService.DefineFieldName(filter.Type, filter.Operator));
            var body = AccessPolicyService.GenerateLambdaBody(filter, fieldAccess);
            return System.Linq.Expressions.Expression.Lambda<Func<T, bool>>(body, param);
        }
    }
}
