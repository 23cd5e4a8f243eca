/*
 * Manages property templates and the groups that hold them, using one EF Core context for
 * process-modeling data and a separate audit context for trail entries. Create and Update validate
 * the request first, checking for a unique display name, an existing group, an existing type or
 * data set, and a valid additional field. They then build or patch the template with its optional
 * org-structure and data-set settings and save once. Group methods keep titles unique and space
 * ordering values by ten, and the reorder call rewrites group and template orders in one save
 * before writing an audit trail. Read methods filter templates through access rules, or resolve
 * them per notation element, level and published map version.
 */
using System.Collections.Frozen;
using System.Net;
using Microsoft.EntityFrameworkCore;
using Mapster;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Application.DTOs.ProcessModeling.NodeTemplates;
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.DTOs.Core.Resources;
using WelveLia.Infrastructure.Auditing;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Projections.Models;
using WelveLia.ViewModels.Notation;

namespace WelveLia.Services.MapConfiguration;

/// <summary>
/// Holds no state beyond the injected services, and each write method ends in its own
/// SaveChangesAsync call, so each public method forms a single unit of work on the main context.
/// </summary>
public class PropertyTemplateService(
    AuditDbContext auditDbContext,
    PSDatabaseContext databaseContext,
    IStringLocalizer<SharedResource> localizer,
    IAccessEvaluationService accessEvaluationService) : IPropertyTemplateService, IScopedService
{
    /// <summary>
    /// Only LogOrdersUpdated writes to the audit context; every template and group read or write
    /// goes through _dbContext.
    /// </summary>
    private readonly AuditDbContext _context = auditDbContext;
    private readonly PSDatabaseContext _dbContext = databaseContext;
    private readonly IStringLocalizer<SharedResource> _localizer = localizer;
    private readonly IAccessEvaluationService _accessEvaluationService = accessEvaluationService;

    /// <summary>
    /// Loads the template untracked, with its org-structure settings and its data set's fields, and
    /// maps it to a DTO; an unknown id throws NotFoundException. A template linked to a data set
    /// reports TypeId 100 instead of its stored TypeId, and DefaultProperty is exposed as
    /// IsDefault.
    /// </summary>
    public async Task<WelveLia.Application.DTOs.ProcessModeling.MapConfiguration.PropertyTemplateGetDto> GetById(
        int id,
        CancellationToken cancellationToken = default)
    {
        var propertyTemplate = await _dbContext.PropertyTemplates
            .Include(v => v.OrgStructureTemplate)
            .Include(x => x.DataSetPropertyTemplate)!.ThenInclude(x => x.DataSet)!.ThenInclude(x => x.Fields)
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken) ??
            throw new NotFoundException(_localizer["PropertyTemplateNotFound"]);
        
        return new PropertyTemplateGetDto(
            Id: propertyTemplate.Id,
            Name: propertyTemplate.Name,
            Comment: propertyTemplate.Comment,
            Value: propertyTemplate.Value,
            PropertyTemplateGroupId: propertyTemplate.PropertyTemplateGroupId,
            Visible: propertyTemplate.Visible,
            IsRequired: propertyTemplate.IsRequired,
            IsMulti: propertyTemplate.IsMulti,
            IsInheritance: propertyTemplate.IsInheritance,
            IsDefault: propertyTemplate.DefaultProperty,
            DisplayName: propertyTemplate.DisplayName,
            TypeId: propertyTemplate.DataSetPropertyTemplate != null ? 100 : propertyTemplate.TypeId,
            OrgStructTemplate: propertyTemplate.OrgStructureTemplate is null
                ? null
                : new OrgStructTemplateSettingsDto(
                    ShowIsAdditionalInfo: propertyTemplate.OrgStructureTemplate.ShowIsAdditionalInfo,
                    MultiplyValues: propertyTemplate.OrgStructureTemplate.MultiplyValues),
            DataSetPropertyTemplate: propertyTemplate.DataSetPropertyTemplate is null
                ? null
                : new DataSetPropertyTemplateSettingsDto(
                    UnlimitedOutputValues: propertyTemplate.DataSetPropertyTemplate.UnlimitedOutputValues,
                    IsCascade: propertyTemplate.DataSetPropertyTemplate.IsCascade,
                    ShowMainColumnTitle: propertyTemplate.DataSetPropertyTemplate.ShowMainColumnTitle,
                    ShowAdditionalColumnTitle: propertyTemplate.DataSetPropertyTemplate.ShowAdditionalColumnTitle,
                    DataSetId: propertyTemplate.DataSetPropertyTemplate.DataSetId,
                    AdditionalFieldId: propertyTemplate.DataSetPropertyTemplate.AdditionalFieldId));
    }

    /// <summary>
    /// All checks run before the entity is built, so a failing check saves nothing. Name is made
    /// unique by adding a suffix, while a display name clash throws instead. Returns the Id that EF
    /// fills in during SaveChangesAsync.
    /// </summary>
    public async Task<int> Create(PropertyTemplateRequest dto, Guid userId,
        CancellationToken cancellationToken = default)
    {
        await EnsureUniqueDisplayName(dto.DisplayName, excludedId: null, cancellationToken);
        await EnsurePropertyTemplateGroupExists(dto.PropertyTemplateGroupId, cancellationToken);

        // Places the new template at the end of its group: if the group holds orders 10, 20 and
        // 30, the new Order is 40; an empty group gives a null max, coalesced to 0, so Order is
        // 10.
        var maxOrder = await _dbContext.PropertyTemplates
            .Where(p => p.PropertyTemplateGroupId == dto.PropertyTemplateGroupId)
            .MaxAsync(p => (int?)p.Order, cancellationToken) ?? 0;

        PropertyType? resourcePropertyType;
        var propertyTemplate = new PropertyTemplate
        {
            Id = 0,
            Comment = dto.Comment,
            Name = await BuildUniqueName(dto.Name, cancellationToken),
            IsRequired = dto.IsRequired,
            IsMulti = dto.IsMulti,
            IsInheritance = dto.IsInheritance,
            Value = dto.Value,
            PropertyTemplateGroupId = dto.PropertyTemplateGroupId,
            Visible = dto.Visible,
            DisplayName = dto.DisplayName.Trim(),
            CreatedBy = userId,
            Order = maxOrder + 10
        };
        // Without data-set settings the type comes from the request's TypeId; with them, the data
        // set's own PropertyType is used and the request's TypeId is ignored.
        if (dto.DataSetPropertyTemplate is null)
        {
            resourcePropertyType = await _dbContext.Types
                .FirstOrDefaultAsync(x => x.Id == dto.TypeId, cancellationToken) ??
                throw new NotFoundException(_localizer["PropertyTypeNotFound"]);
        }
        else
        {
            var dynamicTable = await _dbContext.DataSets
                .Include(dt => dt.PropertyType)
                .Include(p => p.Fields)
                .FirstOrDefaultAsync(x => x.Id == dto.DataSetPropertyTemplate.DataSetId, cancellationToken)
                ?? throw new NotFoundException(_localizer["DynamicTableNotFound"]);

            // The additional field must be one of the chosen data set's fields, otherwise
            // NotFoundException is thrown.
            if (dto.DataSetPropertyTemplate.AdditionalFieldId.HasValue)
            {
                ValidateAdditionalField(dynamicTable.Fields, dto.DataSetPropertyTemplate.AdditionalFieldId.Value);
            }

            resourcePropertyType = dynamicTable.PropertyType;
           
            propertyTemplate.DataSetPropertyTemplate = new DataSetPropertyTemplate
            {
                UnlimitedOutputValues = dto.DataSetPropertyTemplate.UnlimitedOutputValues,
                IsCascade = dto.DataSetPropertyTemplate.IsCascade,
                ShowMainColumnTitle = dto.DataSetPropertyTemplate.ShowMainColumnTitle,
                ShowAdditionalColumnTitle = dto.DataSetPropertyTemplate.ShowAdditionalColumnTitle,
                DataSet = dynamicTable,
                AdditionalFieldId = dto.DataSetPropertyTemplate.AdditionalFieldId
            };
        }
       
        if (dto.OrgStructTemplate is not null)
        {
            propertyTemplate.OrgStructureTemplate = new OrgStructTemplate
            {
                ShowIsAdditionalInfo = dto.OrgStructTemplate.ShowIsAdditionalInfo,
                MultiplyValues = dto.OrgStructTemplate.MultiplyValues
            };
        }

        // Only the data-set branch can leave this null, when the data set has no PropertyType; the
        // plain branch has already thrown.
        if (resourcePropertyType == null)
            throw new NotFoundException(_localizer["PropertyTypeNotFound"]);
        propertyTemplate.Type = resourcePropertyType;
     
        _dbContext.PropertyTemplates.Add(propertyTemplate);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return propertyTemplate.Id;
    }

    /// <summary>
    /// The display name check excludes this template's own id, so keeping the current display name
    /// passes. Name is never changed here, and Order changes only when the group does.
    /// </summary>
    public async Task Update(PropertyTemplateRequest dto, CancellationToken cancellationToken = default)
    {
        await EnsureUniqueDisplayName(dto.DisplayName, excludedId: dto.Id, cancellationToken);
        await EnsurePropertyTemplateGroupExists(dto.PropertyTemplateGroupId, cancellationToken);

        var propertyForEditing = await _dbContext.PropertyTemplates
            .Include(propertyTemplate => propertyTemplate.Type)
            .Include(v => v.OrgStructureTemplate)
            .Include(propertyTemplate => propertyTemplate.DataSetPropertyTemplate)
            .FirstOrDefaultAsync(x => x.Id == dto.Id, cancellationToken)
            ?? throw new NotFoundException(_localizer["PropertyTemplateNotFound"]);

        // Moving to another group appends the template after that group's highest Order plus 10;
        // staying in the same group keeps the current Order.
        if (propertyForEditing.PropertyTemplateGroupId != dto.PropertyTemplateGroupId)
        {
            var maxOrder = await _dbContext.PropertyTemplates
                .Where(p => p.PropertyTemplateGroupId == dto.PropertyTemplateGroupId)
                .MaxAsync(p => (int?)p.Order, cancellationToken) ?? 0;

            propertyForEditing.Order = maxOrder + 10;
        }

        // Default templates keep their Type, Value and IsMulti; only the shared fields below are
        // overwritten for them.
        if (propertyForEditing.DefaultProperty == false)
        {
            var resourcePropertyType = dto.DataSetPropertyTemplate is null
                ? await _dbContext.Types
                    .FirstOrDefaultAsync(x => x.Id == dto.TypeId, cancellationToken)
                    ?? throw new NotFoundException(_localizer["PropertyTypeNotFound"])
                : null;

            // When the request carries data-set settings, the value here is null, and the data-set
            // branch below assigns the data set's type before saving.
            propertyForEditing.Type = resourcePropertyType!;
            propertyForEditing.Value = dto.Value;
            propertyForEditing.IsMulti = dto.IsMulti;
        }

        propertyForEditing.Comment = dto.Comment;
        propertyForEditing.IsRequired = dto.IsRequired;
        propertyForEditing.IsInheritance = dto.IsInheritance;
        propertyForEditing.PropertyTemplateGroupId = dto.PropertyTemplateGroupId;
        propertyForEditing.Visible = dto.Visible;
        propertyForEditing.DisplayName = dto.DisplayName.Trim();

        // Null settings in the request remove the existing org-structure child; otherwise the
        // existing child is patched in place or created if absent, so a template keeps at most
        // one.
        if (dto.OrgStructTemplate is null)
        {
            propertyForEditing.OrgStructureTemplate = null;
        }
        else
        {
            if (propertyForEditing.OrgStructureTemplate is null)
            {
                propertyForEditing.OrgStructureTemplate = new OrgStructTemplate
                {
                    ShowIsAdditionalInfo = dto.OrgStructTemplate.ShowIsAdditionalInfo,
                    MultiplyValues = dto.OrgStructTemplate.MultiplyValues
                };
            }
            else
            {
                propertyForEditing.OrgStructureTemplate.ShowIsAdditionalInfo = dto.OrgStructTemplate.ShowIsAdditionalInfo;
                propertyForEditing.OrgStructureTemplate.MultiplyValues = dto.OrgStructTemplate.MultiplyValues;
            }
        }

        if (dto.DataSetPropertyTemplate is null)
        {
            propertyForEditing.DataSetPropertyTemplate = null;
        }
        else
        {
            var dynamicTable = await _dbContext.DataSets
                .Include(dt => dt.PropertyType)
                .Include(p => p.Fields)
                .FirstOrDefaultAsync(x => x.Id == dto.DataSetPropertyTemplate.DataSetId, cancellationToken)
                ?? throw new NotFoundException(_localizer["DynamicTableNotFound"]);

            // Checked explicitly here because a non-default template's Type was already cleared
            // above and must be replaced by the data set's type.
            if (dynamicTable.PropertyType == null) 
                throw new NotFoundException(_localizer["PropertyTypeNotFound"]);
            
            if (dto.DataSetPropertyTemplate.AdditionalFieldId.HasValue)
            {
                ValidateAdditionalField(dynamicTable.Fields, dto.DataSetPropertyTemplate.AdditionalFieldId.Value);
            }

            propertyForEditing.Type = dynamicTable.PropertyType;
           
            // Same pattern as the org-structure settings: create the data-set child when missing,
            // otherwise overwrite every field, including a switch to a different data set.
            if (propertyForEditing.DataSetPropertyTemplate is null)
            {
                propertyForEditing.DataSetPropertyTemplate = new DataSetPropertyTemplate
                {
                    DataSet = dynamicTable,
                    UnlimitedOutputValues = dto.DataSetPropertyTemplate.UnlimitedOutputValues,
                    IsCascade = dto.DataSetPropertyTemplate.IsCascade,
                    ShowMainColumnTitle = dto.DataSetPropertyTemplate.ShowMainColumnTitle,
                    ShowAdditionalColumnTitle = dto.DataSetPropertyTemplate.ShowAdditionalColumnTitle,
                    AdditionalFieldId = dto.DataSetPropertyTemplate.AdditionalFieldId
                };
            }
            else
            {
                propertyForEditing.DataSetPropertyTemplate.AdditionalFieldId = dto.DataSetPropertyTemplate.AdditionalFieldId;
                propertyForEditing.DataSetPropertyTemplate.DataSet = dynamicTable;
                propertyForEditing.DataSetPropertyTemplate.UnlimitedOutputValues = dto.DataSetPropertyTemplate.UnlimitedOutputValues;
                propertyForEditing.DataSetPropertyTemplate.IsCascade = dto.DataSetPropertyTemplate.IsCascade;
                propertyForEditing.DataSetPropertyTemplate.ShowMainColumnTitle = dto.DataSetPropertyTemplate.ShowMainColumnTitle;
                propertyForEditing.DataSetPropertyTemplate.ShowAdditionalColumnTitle = dto.DataSetPropertyTemplate.ShowAdditionalColumnTitle;
            }
        }

        // Marks the loaded entity and its reachable children as modified, so the single
        // SaveChangesAsync writes all of the changes above.
        _dbContext.PropertyTemplates.Update(propertyForEditing);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Default templates cannot be deleted and throw NotFoundException with a dedicated message.
    /// The data-set settings are loaded with the template so the context tracks them when it is
    /// removed. Returns the number of entries SaveChangesAsync reports written, not the id.
    /// </summary>
    public async Task<int> Delete(int id, Guid userId, CancellationToken cancellationToken = default)
    {
        var propertyTemplate = await _dbContext
            .PropertyTemplates
            .Include(x => x.DataSetPropertyTemplate)
            .FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (propertyTemplate == null) throw new NotFoundException(_localizer["PropertyTemplateNotFound"]);
        if (propertyTemplate.DefaultProperty)
            throw new NotFoundException(_localizer["DefaultPropertyTemplateIsNotRemovable"]);

        _dbContext.Remove(propertyTemplate);
        return await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<List<PropertyTemplate>> GetAvailablePropertyTemplatesAsync(UserDto user, CancellationToken cancellationToken)
    {
        // Loads every template with its data set, fields, additional field and org-structure
        // settings into memory. The whole list then goes to the access service, which returns
        // those accessible with the Reader role, so the filtering happens after the query.
        var propertyTemplatesNoTracking = _dbContext.PropertyTemplates
            .AsNoTracking()
            .Include(x => x.DataSetPropertyTemplate!)
                .ThenInclude(x => x.DataSet)
                    .ThenInclude(x => x.Fields)
            .Include(p => p.DataSetPropertyTemplate!.AdditionalField)
            .Include(v => v.OrgStructureTemplate);
        
        var availablePropertyTemplateList = await _accessEvaluationService
            .GetAccessibleResourcesAsync<PropertyTemplate, int>(user,
                AccessRuleResourceType.PropertyTemplate,
                await propertyTemplatesNoTracking.ToListAsync(cancellationToken),
                AccessRole.Reader,
                cancellationToken: cancellationToken);

        return availablePropertyTemplateList.ToList();
    }

    /// <summary>
    /// Builds one DTO per readable template, adding display columns, a combined multi-value flag
    /// and the user's access modifiers for that template.
    /// </summary>
    public async Task<IReadOnlyCollection<PropertyTemplateDto>> GetAllWithAvailableFilter(
        UserDto user,
        bool includeSystem = false,
        CancellationToken cancellationToken = default)
    {
        var availablePropertyTemplateList = await GetAvailablePropertyTemplatesAsync(user, cancellationToken);
        // When includeSystem is false, templates flagged IsSystem are dropped after the access
        // filter.
        var availablePropertyTemplates = includeSystem
            ? availablePropertyTemplateList.ToList()
            : availablePropertyTemplateList
                .Where(p => p.IsSystem == false)
                .ToList();

        var result = new List<PropertyTemplateDto>();
        
        foreach (var pt in availablePropertyTemplates)
        {
            // Lists the aliases shown for a data-set-backed template: the main field, or the
            // primary-key field when none is marked main, then the additional field if one is set.
            // For example, fields Id (key) and Title (main) plus additional field Code give Title
            // and Code. Templates without a data set or without fields get an empty list.
            var columns = new List<string>();
            if (pt.DataSetPropertyTemplate?.DataSet.Fields is {Count: > 0}
                and var fields)
            {
                var field = fields.FirstOrDefault(p => p.IsMain) ?? fields.First(p => p.IsPrimaryKey);
                columns.Add(field.Alias);

                if (pt.DataSetPropertyTemplate.AdditionalField is not null)
                {
                    columns.Add(pt.DataSetPropertyTemplate.AdditionalField.Alias);
                }
            }
            
            // Fetches access modifiers with one awaited call per template, keyed by id and by
            // whether the template is a default one; Children is left unset.
            string accessModifiers = await _accessEvaluationService
                .GetResourceAccessModifiers(user,
                    AccessRuleResourceType.PropertyTemplate,
                    pt.Id,
                    pt.DefaultProperty,
                    cancellationToken);

            var resourceModifierDto =
                new ResourceModifierDTO(Self: accessModifiers, Children: null!);

            // A template counts as multi-valued if IsMulti is set. Otherwise the data-set
            // UnlimitedOutputValues flag decides, and failing that the org-structure
            // MultiplyValues flag; data-set settings win when both exist.
            var multiplyValues = pt.IsMulti;
            if (!multiplyValues)
            {
                if (pt.DataSetPropertyTemplate is not null)
                    multiplyValues = pt.DataSetPropertyTemplate.UnlimitedOutputValues;
                else if (pt.OrgStructureTemplate is not null)
                    multiplyValues = pt.OrgStructureTemplate.MultiplyValues;
            }

            result.Add(new PropertyTemplateDto(
                pt.Id, pt.Name, pt.Order, pt.DefaultProperty, pt.IsRequired, pt.Comment, pt.Value,
                pt.Visible, multiplyValues, pt.IsInheritance, pt.PropertyTemplateGroupId,
                pt.DisplayName, pt.TypeId, columns, resourceModifierDto));
        }
        
        return result.ToArray();
    }

    /// <summary>
    /// Returns id, name and display name of templates attached to node templates matching the level
    /// number and notation element. No Distinct is applied, so a template attached to several
    /// matching node templates appears once per attachment.
    /// </summary>
    public async Task<List<PropertyTemplateViewModel>> GetByLevelAndNotationElement(
        int level,
        int notationElementId,
        CancellationToken cancellationToken = default)
    {
        var result = await _dbContext.NodeTemplates
            .Where(nt => nt.Level.LevelNumber == level && nt.NotationElement.Id == notationElementId)
            .SelectMany(nt => nt.PropertyTemplates)
            .Select(pt => new PropertyTemplateViewModel()
            {
                Id = pt.Id,
                Name = pt.Name,
                DisplayName = pt.DisplayName
            }).ToListAsync(cancellationToken);

        return result;
    }
    
    /// <summary>
    /// Maps each node template that has a notation element, keyed by notation element id and level
    /// id (not level number), to its templates with data-set fields. Two node templates with the
    /// same pair make ToDictionaryAsync throw on the duplicate key.
    /// </summary>
    public async Task<Dictionary<PropertyTemplateKeyDTO, List<PropertyTemplate>>> GetMatrixByLevelAndNotationElement()
    {
        var query = _dbContext.NodeTemplates
            .AsNoTracking()
            .Include(x => x.Level)
            .Include(x => x.PropertyTemplates)
            .ThenInclude(x => x.DataSetPropertyTemplate)!.ThenInclude(x => x.DataSet)!.ThenInclude(x => x.Fields)
            .Where(x => x.NotationElementId != null);
        
        var result = await query.ToDictionaryAsync(
            x => new PropertyTemplateKeyDTO(x.NotationElementId!.Value, x.LevelId),
            v => v.PropertyTemplates);

        return result;
    }

    /// <summary>
    /// Compares trimmed display names in the database query. Hidden default templates are skipped,
    /// so others may reuse their display names. A null excludedId keeps every template in the
    /// comparison, while an id leaves that template out so an update can keep its own name. A clash
    /// throws CustomException with BadRequest.
    /// </summary>
    private async Task EnsureUniqueDisplayName(string displayName, int? excludedId, CancellationToken cancellationToken)
    {
        var duplicateExists = await _dbContext.PropertyTemplates
            .AnyAsync(template =>
                template.Id != excludedId &&
                (template.Visible || !template.DefaultProperty) &&
                template.DisplayName.Trim() == displayName.Trim(), cancellationToken);

        if (duplicateExists)
            throw new CustomException(_localizer["TemplateNotUniqueTitle"], null, HttpStatusCode.BadRequest);
    }

    /// <summary>
    /// Returns the trimmed name if no template uses it, otherwise adds the first free numeric
    /// suffix starting at 2. For example, with Cost and Cost_2 taken it returns Cost_3, and with
    /// only Cost taken it returns Cost_2. Only names equal to the base or starting with the base
    /// plus an underscore are fetched.
    /// </summary>
    private async Task<string> BuildUniqueName(string name, CancellationToken cancellationToken)
    {
        var baseName = name.Trim();
        var existingNames = await _dbContext.PropertyTemplates
            .Where(template => template.Name.Trim() == baseName || template.Name.Trim().StartsWith(baseName + "_"))
            .Select(template => template.Name.Trim())
            .ToListAsync(cancellationToken);

        if (!existingNames.Contains(baseName))
            return baseName;

        var suffix = 2;
        while (existingNames.Contains($"{baseName}_{suffix}"))
            suffix++;

        return $"{baseName}_{suffix}";
    }

    private async Task EnsurePropertyTemplateGroupExists(Guid id, CancellationToken cancellationToken)
    {
        if (!await _dbContext.PropertyTemplateGroups.AnyAsync(p => p.Id == id, cancellationToken))
            throw new NotFoundException(_localizer["PropertyTemplateGroupNotFound"]);
    }

    /// <summary>
    /// Checks against the field list already loaded with the data set, in memory, without another
    /// query.
    /// </summary>
    private void ValidateAdditionalField(List<DataSetField> tableFields, Guid fieldId)
    {
        var fieldExists = tableFields.Any(p => p.Id == fieldId);
        if (!fieldExists)
        {
            throw new NotFoundException(_localizer["AdditionalFieldNotFound"]);
        }
    }
    
    /// <summary>
    /// The new group goes after all existing groups with Order equal to the highest plus 10. The
    /// title is stored as given, while the uniqueness check trims and ignores case.
    /// </summary>
    public async Task<Guid> CreatePropertyTemplateGroup(PropertyTemplateGroupDto dto,
       CancellationToken cancellationToken = default)
    {
        await EnsureValidPropertyTemplateGroupUnique(dto.Title, cancellationToken);

        var maxOrder = await _dbContext.PropertyTemplateGroups.MaxAsync(p => p.Order, cancellationToken);
        var propertyTemplateGroup = new PropertyTemplateGroup
        {
            Title = dto.Title,
            Order = maxOrder + 10
        };
        _dbContext.PropertyTemplateGroups.Add(propertyTemplateGroup);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return propertyTemplateGroup.Id;
    }

    /// <summary>
    /// The group's existence is checked before its title, so an unknown id reports not found even
    /// when the title is invalid. Its own id is excluded from the duplicate check, and Order is
    /// left unchanged.
    /// </summary>
    public async Task UpdatePropertyTemplateGroup(Guid id, PropertyTemplateGroupDto dto,
        CancellationToken cancellationToken = default)
    {
        var propertyTemplateGroup =
            await _dbContext.PropertyTemplateGroups.FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
            ?? throw new NotFoundException(_localizer["PropertyTemplateGroupNotFound"]);

        await EnsureValidPropertyTemplateGroupUnique(dto.Title, cancellationToken, id);

        propertyTemplateGroup.Title = dto.Title;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Array position defines the order: groups get 10, 20, 30 in turn, and inside each group the
    /// listed templates get 10, 20, and so on, moving into that group when needed. For example, A
    /// with templates 5 and 7, then B with template 3, gives A=10, B=20, 5=10, 7=20, 3=10. Groups
    /// and templates not listed keep their values. An empty array returns without saving or
    /// auditing.
    /// </summary>
    public async Task UpdatePropertyTemplateGroupsOrder(
        UserDto user,
        PropertyTemplateGroupUpdateOrderDto[] dtos,
        CancellationToken cancellationToken = default)
    {
        if (dtos.IsEmpty())
        {
            return;
        }

        // Rejects a request that names the same group twice, by comparing the distinct count with
        // the input length.
        var groupIds = dtos.Select(x => x.Id).Distinct().ToArray();
        if (groupIds.Length != dtos.Length)
        {
            throw new BusinessValidationException("Group ids must be unique");
        }

        // Loads every group as tracked entities, so all missing ids are reported in one message
        // and order changes are saved directly.
        var groups = await _dbContext.PropertyTemplateGroups
            .ToDictionaryAsync(x => x.Id, cancellationToken);

        var missingGroupIds = groupIds.Where(x => !groups.ContainsKey(x)).ToArray();
        if (missingGroupIds.Length > 0)
        {
            throw new NotFoundException("The following groups were not found: " + string.Join(", ", missingGroupIds));
        }

        // Each template id may appear only once across all groups, so no template receives two
        // positions or two groups.
        var propertyTemplateIds = dtos.SelectMany(p => p.OrderedPropertyTemplateIds).ToArray();
        if (propertyTemplateIds.Length != propertyTemplateIds.Distinct().Count())
        {
            throw new BusinessValidationException("Template ids must be unique");
        }

        // All templates are loaded only when at least one id is listed. An id with no template
        // makes the indexer below throw KeyNotFoundException before anything is saved.
        var propertyTemplates = propertyTemplateIds.NotEmpty()
            ? await _dbContext.PropertyTemplates.ToDictionaryAsync(x => x.Id, cancellationToken)
            : new Dictionary<int, PropertyTemplate>();

        var currentGroupOrder = 0;
        foreach (var dto in dtos)
        {
            currentGroupOrder += 10;

            var group = groups[dto.Id];
            group.Order = currentGroupOrder;

            var currentTemplateOrder = 0;
            foreach (var templateId in dto.OrderedPropertyTemplateIds)
            {
                currentTemplateOrder += 10;

                var propertyTemplate = propertyTemplates[templateId];
                propertyTemplate.Order = currentTemplateOrder;

                if (propertyTemplate.PropertyTemplateGroupId != group.Id)
                {
                    propertyTemplate.PropertyTemplateGroupId = group.Id;
                }
            }
        }

        // The audit trail is written only after the new orders have been saved on the main
        // context.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await LogOrdersUpdated(user, cancellationToken);
    }
    
    /// <summary>
    /// The default group cannot be removed. A group that still holds templates needs a dto naming
    /// another existing group. Its templates are reassigned there and the group removed, with one
    /// SaveChangesAsync, while an empty group is removed without a dto.
    /// </summary>
    public async Task DeletePropertyTemplateGroup(Guid id, PropertyTemplateGroupDeleteDto? dto = null,
        CancellationToken cancellationToken = default)
    {
        var propertyTemplateGroup = await _dbContext.PropertyTemplateGroups
                                        .Include(p => p.PropertyTemplates)
                                        .FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
                                    ?? throw new NotFoundException(_localizer["PropertyTemplateGroupNotFound"]);

        if (propertyTemplateGroup.IsDefault)
            throw new NotFoundException(_localizer["DefaultPropertyTemplateGroupIsNotRemovable"]);

        if (propertyTemplateGroup.PropertyTemplates.NotEmpty())
        {
            if (dto == null)
                throw new BusinessValidationException(_localizer["TemplatesMoveToGroupNotFound"]);
            
            // The target group must exist and must differ from the group being deleted, so
            // templates cannot be moved into the group about to disappear.
            if (!await _dbContext.PropertyTemplateGroups
                    .AnyAsync(p => p.Id == dto.TemplatesMoveToGroupId && p.Id != id, cancellationToken))
                throw new NotFoundException(_localizer["PropertyTemplateGroupNotFound"]);
            
            foreach (var propertyTemplate in propertyTemplateGroup.PropertyTemplates)
            {
                propertyTemplate.PropertyTemplateGroupId = dto.TemplatesMoveToGroupId;
            }
        }

        _dbContext.PropertyTemplateGroups.Remove(propertyTemplateGroup);
        
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// For product trees, notationName and level play no part: the lookup runs by map, version and
    /// element name over snapshots that are visible or default. Other trees read live data,
    /// combining visible templates reached through node templates at the given level with hidden
    /// default templates attached directly to the element.
    /// </summary>
    public async Task<List<PropertyTemplateInfo>> GetPropertyTemplatesForNodeTypeAsync(
        string notationName, string nodeType, int level,
        TreeType treeType,
        Guid mapId, int? publishedVersionNumber,
        CancellationToken ct)
    {
        // Product-tree maps read the snapshot taken for a published version. Without a version number
        // there is nothing to read, so the result is empty.
        if (treeType == TreeType.Product)
        {
            if (!publishedVersionNumber.HasValue)
                return new List<PropertyTemplateInfo>();

            return await _dbContext.PropertyTemplateSnapshots
                .AsNoTracking()
                .Where(s => s.MapId == mapId
                    && s.PublishedVersionNumber == publishedVersionNumber.Value
                    && s.NotationElementName == nodeType
                    && (s.Visible || s.DefaultProperty))
                .Select(s => new PropertyTemplateInfo
                {
                    PropertyTemplateId = s.PropertyTemplateId,
                    Name = s.Name,
                    DisplayName = s.DisplayName,
                    TypeId = s.TypeId,
                    Value = s.Value,
                    PropertyTemplateGroupId = s.PropertyTemplateGroupId,
                    IsRequired = s.IsRequired,
                    IsMulti = s.IsMulti,
                    IsInheritance = s.IsInheritance
                })
                .Distinct()
                .ToListAsync(ct);
        }

        // Compares the notation name case-insensitively by lowering both sides, while the node
        // type must match exactly; both queries below build on this one.
        var elementQuery = _dbContext.NotationElements
            .AsNoTracking()
            .Where(p => p.Notation.Name.ToLower() == notationName.ToLower() && p.Name == nodeType);

        var templates = elementQuery
            .SelectMany(ne => ne.NodeTemplates)
            .Where(nt => nt.Level != null && nt.Level.LevelNumber == level)
            .SelectMany(nt => nt.PropertyTemplates)
            .Where(pt => pt.Visible)
            .Select(pt => new PropertyTemplateInfo
            {
                PropertyTemplateId = pt.Id,
                Name = pt.Name,
                DisplayName = pt.DisplayName,
                TypeId = pt.TypeId,
                Value = pt.Value,
                PropertyTemplateGroupId = pt.PropertyTemplateGroupId,
                IsRequired = pt.IsRequired,
                IsMulti = pt.IsMulti,
                IsInheritance = pt.IsInheritance
            });

        // Takes only hidden default templates from the element itself, so visible templates enter
        // the result solely through node templates at the level.
        var defaults = elementQuery
            .SelectMany(ne => ne.PropertyTemplates)
            .Where(pt => !pt.Visible && pt.DefaultProperty)
            .Select(pt => new PropertyTemplateInfo
            {
                PropertyTemplateId = pt.Id,
                Name = pt.Name,
                DisplayName = pt.DisplayName,
                TypeId = pt.TypeId,
                Value = pt.Value,
                PropertyTemplateGroupId = pt.PropertyTemplateGroupId,
                IsRequired = pt.IsRequired,
                IsMulti = pt.IsMulti,
                IsInheritance = pt.IsInheritance
            });

        // Union combines both queries into one database query and drops rows equal in every
        // projected column; Distinct repeats that deduplication.
        return await templates.Union(defaults).Distinct().ToListAsync(ct);
    }

    /// <summary>
    /// The title must be non-blank and at most 50 characters, counted before trimming. The
    /// duplicate check trims and lowercases both sides. A null id checks all groups, while a given
    /// id skips the group being edited.
    /// </summary>
    private async Task EnsureValidPropertyTemplateGroupUnique(string title, CancellationToken cancellationToken,
        Guid? id = null)
    {
        if (string.IsNullOrWhiteSpace(title))
            throw new BusinessValidationException(_localizer["PropertyTemplateGroupTitleCannotBeEmpty"]);
        if (title.Length > 50)
            throw new BusinessValidationException(_localizer["PropertyTemplateGroupTitleTooLong"]);

        var duplicateExists = await _dbContext.PropertyTemplateGroups
            .AnyAsync(p => p.Id != id && p.Title.ToLower().Trim() == title.ToLower().Trim(), cancellationToken);

        if (duplicateExists)
            throw new BusinessValidationException(_localizer["PropertyTemplateGroupNotUniqueTitle"]);
    }
    
     /// <summary>
     /// Looks up the user name by the string form of the user's id; if no user row matches, the
     /// trail records a null name. The entry is stamped with the current UTC time and the Update
     /// trail type.
     /// </summary>
     private async Task LogOrdersUpdated(UserDto user, CancellationToken cancellationToken)
    {
        var username = await _dbContext.Users
            .Where(p => p.Id == user.Id.ToString())
            .Select(p => p.UserName)
            .FirstOrDefaultAsync(cancellationToken);

        var auditTrail = new Trail
        {
            Id = Guid.NewGuid(),
            DateTime = DateTime.UtcNow,
            Type = TrailType.Update.ToString(),
            UserId = user.Id,
            UserName = username,
            OperationResult = "Success",
            Message = $"Пользователь {username} изменил порядок свойств"
        };

        _context.AuditTrails.Add(auditTrail);
        await _context.SaveChangesAsync(cancellationToken);
    }
}
