/*
 * Assembles the full display description of one notation for the given user. The notation is
 * loaded by id and must also appear in the static rules list. Its elements, node templates,
 * connectors and level-setting ids are then fetched. The user's permitted operations on property
 * templates are evaluated, and everything is handed to a synchronous GetNotationWithElementsDto
 * overload that builds the result.
 */
using WelveLia.Application.Interfaces.Core.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Resources;
using System.Linq.Expressions;

namespace WelveLia.Services.MapConfiguration
{
    /// <summary>Настройки оформления нотации и пресетов отображения.</summary>
    public partial class DisplaySettingsService : IDisplaySettingsService, IScopedService
    {
        public async Task<NotationWithElementsDto> GetNotationWithElementsDto(UserDto user, CancellationToken cancellationToken, int notationId)
        {
            var notations = _staticRulesService.GetNotations();
            // Only Name and IsRulesActive are projected; a missing row throws NotFoundException
            // with the localized message.
            var notation = await _dbContext.Notations.Where(p => p.Id == notationId).Select(p => new { p.Name, p.IsRulesActive })
                .FirstOrDefaultAsync(cancellationToken) ?? throw new NotFoundException(_localizer["NotationNotFound"]);

            // A notation stored in the database but unknown to the static rules is reported as not
            // found in the same way.
            if (!notations.ContainsNotation(notation.Name)) throw new NotFoundException(_localizer["NotationNotFound"]);

            var elementLevelSettingsIds = await GetLevelSettingsNotationIds(cancellationToken, null);
            var templateLevelSettingsIds = await GetLevelSettingsNotationElementIds(cancellationToken);
            var nodeTemplateLevelSettingsIds = await GetLevelSettingsNodeTemplateIds(cancellationToken);

            var innerDtos = await GetNotationElementsInternal(cancellationToken, p => p.NotationId == notationId);
            var nodeInnerDtos = await GetNodeTemplates(cancellationToken, p => p.NotationElement.NotationId == notationId);

            var propertyTemplateNodeTemplateIds = await GetPropertyTemplateNodeTemplateIds(cancellationToken);

            // The map's keys become string resource ids for the access evaluation call.
            var nodeTemplateIds = propertyTemplateNodeTemplateIds.Select(p => p.Key.ToString()).ToArray();

            // With no ids the access service is not called, and an empty operations collection is
            // passed on.
            var operations = nodeTemplateIds.NotEmpty()
                ? await _accessEvaluationService.GetOperationsOnResources(user, AccessRuleResourceType.PropertyTemplate, nodeTemplateIds, false, cancellationToken)
                : [];

            var nodeDtos = GetNodeTemplateDtos(nodeInnerDtos, propertyTemplateNodeTemplateIds, operations);

            // Unlike the stored IsRulesActive flag, this is true only when the lowercased name is
            // in MANAGED_NOTATION_NAMES and the notations feature set contains "rule"; the builder
            // receives both flags.
            var isRuleActive = MANAGED_NOTATION_NAMES.Contains(notation.Name.ToLower()) && _staticRulesService.GetNotationsFeature().Contains("rule");

            var notationConnectors = await GetNotationConnectors(cancellationToken, p => p.NotationId == notationId);
            var result = GetNotationWithElementsDto(notationId, notation.Name, notation.IsRulesActive, isRuleActive, innerDtos,
                nodeDtos, templateLevelSettingsIds, elementLevelSettingsIds, notationConnectors);

            return result;
        }
    }
}
