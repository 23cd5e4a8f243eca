/*
 * Reads and changes a property-template catalog and the binding of its templates to notation
 * elements. The read paths query the EF Core context directly and shape the results into info
 * DTOs. The write paths first check the catalog permission through the authorizer and resolve the
 * current session user. They then hand the actual creation or binding update to the injected
 * template and notation element services. ResolveDefaultGroupIdAsync picks the group that every
 * newly created template is filed under.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Services;
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.InputModels;
using WelveLia.InputModels.NotationElements;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Infrastructure.Ai.Services;

public sealed class PropertyConfigService : IPropertyConfigService
{
    /// <summary>
    /// The context serves the read queries, the level-id lookup and the group lookup; no write goes
    /// through it here.
    /// </summary>
    private PSDatabaseContext _dbContext;
    private IPropertyTemplateService _propertyTemplateService;
    private INotationElementService _notationElementService;
    private IPropertyTypeService _propertyTypeService;
    private IAiActionAuthorizer _authorizer;
    private IAiSessionUserResolver _userResolver;

    public PropertyConfigService(
        PSDatabaseContext dbContext,
        IPropertyTemplateService propertyTemplateService,
        INotationElementService notationElementService,
        IPropertyTypeService propertyTypeService,
        IAiActionAuthorizer authorizer,
        IAiSessionUserResolver userResolver)
    {
        _dbContext = dbContext;
        _propertyTemplateService = propertyTemplateService;
        _notationElementService = notationElementService;
        _propertyTypeService = propertyTypeService;
        _authorizer = authorizer;
        _userResolver = userResolver;
    }

    /// <summary>
    /// Builds two lists: the basic property types, and the catalog templates, each labelled with
    /// its type's name.
    /// </summary>
    public async Task<PropertyConfigData> GetPropertyConfigAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<PropertyTypeDto> propertyTypes = await _propertyTypeService.GetAll(cancellationToken);
        // Grouping by Id first keeps ToDictionary from throwing if the service returns the same Id
        // twice; the first name seen for that Id wins.
        Dictionary<int, string> typeNameById = propertyTypes.GroupBy(
            propertyType => propertyType.Id).ToDictionary(
            group => group.Key,
            group => group.First().Name);
        // Only types whose CategoryAlias equals the fixed literal are offered, while the name
        // lookup above still covers every type, so templates of other categories keep their type
        // names.
        List<PropertyTypeInfo> types = propertyTypes.Where(
            propertyType => propertyType.CategoryAlias == "Базовые").Select(
            propertyType => new PropertyTypeInfo
            {
                Id = propertyType.Id,
                Name = propertyType.Name
            }).ToList();
        // Keeps every visible template and every non-default one, so only templates that are both
        // hidden and default are left out. The sort and the four-column projection run in the
        // database.
        var metas = await _dbContext.PropertyTemplates.Where(
            template =>
                template.Visible || !template.DefaultProperty).OrderBy(
            template => template.DisplayName).Select(
                template => new { template.Id, template.Name, template.DisplayName, template.TypeId }).ToListAsync(
                cancellationToken);
        List<PropertyTemplateInfo> templates = metas.Select(
            row => new PropertyTemplateInfo
            {
                Id = row.Id,
                Name = row.Name,
                DisplayName = row.DisplayName,
                TypeName = typeNameById.TryGetValue(row.TypeId, out string? value) ? value : "—"
            }).ToList();
        return new PropertyConfigData
        {
            Templates = templates,
            Types = types
        };
    }

    public async Task<IReadOnlyList<NotationElementInfo>> GetNotationElementsAsync(string notationName, CancellationToken cancellationToken = default)
    {
        // Matching ignores case and surrounding spaces: " bpmn " becomes "BPMN", which equals the
        // upper-cased stored name "Bpmn".
        string normalizedName = notationName.Trim().ToUpperInvariant();
        Notation? notation = await _dbContext.Notations.FirstOrDefaultAsync(
            item => item.Name.ToUpper() == normalizedName,
            cancellationToken);
        if (notation == null)
        {
            // The lookup above ignores IsActive, but the error message lists only active notation
            // names.
            List<string> availableNotations = await _dbContext.Notations.Where(
                item => item.IsActive).Select(
                item => item.Name).ToListAsync(cancellationToken);
            throw new KeyNotFoundException("Нотация «" + notationName + "» не найдена. Доступные: " + string.Join(", ", availableNotations));
        }
        // Level settings and node templates with their property templates are loaded eagerly
        // without tracking, because the entities are only read and projected.
        List<NotationElement> elements = await _dbContext.NotationElements.Where(
            element => element.NotationId == notation.Id).Include(element => element.LevelSettings).Include(element => element.NodeTemplates).ThenInclude(
            nodeTemplate =>
                nodeTemplate.PropertyTemplates).AsNoTracking().ToListAsync(
                cancellationToken);
        return elements.Select(
            element =>
                {
                    return new NotationElementInfo
                    {
                        Id = element.Id,
                        Name = element.Name,
                        DisplayName = element.DisplayName,
                        ActiveLevelNumbers = element.LevelSettings.Select(
                            level => level.LevelNumber).OrderBy(
                            number => number).ToList(),
                        BoundTemplateNames = element.NodeTemplates.SelectMany(
                            nodeTemplate =>
                                nodeTemplate.PropertyTemplates).Select(
                            template => template.DisplayName).Distinct().OrderBy(name => name).ToList()
                    };
                }).OrderBy(
            element => element.DisplayName).ToList();
    }

    public async Task<int> CreatePropertyTemplateAsync(CreatePropertyTemplateInput input, CancellationToken cancellationToken = default)
    {
        // The permission check runs before any query, so a denied caller causes no group lookup
        // and no insert.
        await _authorizer.EnsureAllowedAsync(AiProtectedAction.PropertyTemplateCatalog, cancellationToken);
        Guid groupId = await ResolveDefaultGroupIdAsync(cancellationToken);
        PropertyTemplateRequest request = new PropertyTemplateRequest
        {
            Name = input.Name,
            DisplayName = input.DisplayName,
            TypeId = input.TypeId,
            IsRequired = input.IsRequired,
            IsMulti = input.IsMulti,
            Visible = input.Visible,
            Comment = input.Comment,
            PropertyTemplateGroupId = groupId
        };
        // The current user's Id is passed to the template service with the request.
        return await _propertyTemplateService.Create(request, _userResolver.GetCurrentUser().Id, cancellationToken);
    }

    public async Task BindPropertyTemplatesAsync(IReadOnlyCollection<PropertyTemplateBindingInput> bindings, CancellationToken cancellationToken = default)
    {
        // An empty collection returns at once, with no authorization check and no database access.
        if (bindings.Count != 0)
        {
            await _authorizer.EnsureAllowedAsync(AiProtectedAction.PropertyTemplateCatalog, cancellationToken);
            // Callers supply level numbers, but the binding service needs level ids, so the
            // distinct numbers are resolved in a single query.
            List<int> levelNumbers = bindings.Select(
                binding => binding.LevelNumber).Distinct().ToList();
            Dictionary<int, int> levelIdByNumber = await _dbContext.LevelSettings.Where(
                level => levelNumbers.Contains(level.LevelNumber)).ToDictionaryAsync(
                level => level.LevelNumber,
                level => level.Id, cancellationToken);
            List<int> unknownLevels = levelNumbers.Where(
                number => !levelIdByNumber.ContainsKey(number)).ToList();
            // Every unknown number is reported together, before anything is sent for update.
            if (unknownLevels.Count > 0)
            {
                throw new KeyNotFoundException("Уровни декомпозиции не найдены: " + string.Join(", ", unknownLevels));
            }
            // Bindings are grouped per notation element, and each binding becomes one level entry.
            // For example, (element 5, level 1), (element 5, level 2) and (element 7, level 1)
            // yield two DTOs: element 5 with two entries and element 7 with one. The indexer
            // cannot miss because unknown levels were rejected above.
            PropertyTemplatesBindingDto[] bindingArray = (from elementGroup in bindings.GroupBy(
                binding => binding.NotationElementId)
                select new PropertyTemplatesBindingDto(elementGroup.Key, elementGroup.Select(
                        binding => new PropertyTemplateLevelBindingDto(levelIdByNumber[binding.LevelNumber], binding.BindTemplateIds.ToList(), binding.UnbindTemplateIds.ToList())).ToList<PropertyTemplateLevelBindingDto>())).ToArray();
            UserDto currentUser = _userResolver.GetCurrentUser();
            await _notationElementService.UpdatePropertyTemplatesBinding(currentUser, bindingArray, cancellationToken);
        }
    }

    private async Task<Guid> ResolveDefaultGroupIdAsync(CancellationToken cancellationToken)
    {
        // Casting to Guid? makes an empty result come back as null rather than Guid.Empty, so "no
        // default group" can be told apart from a real id.
        Guid? defaultGroupId = await _dbContext.PropertyTemplateGroups.Where(
            group => group.IsDefault).Select(
            group => (Guid?)group.Id).FirstOrDefaultAsync(cancellationToken);
        if (defaultGroupId.HasValue)
        {
            return defaultGroupId.GetValueOrDefault();
        }
        // If no group is marked default, the group with the lowest Order is used.
        Guid? firstAvailableGroupId = await _dbContext.PropertyTemplateGroups.OrderBy(
            group => group.Order).Select(
            group => (Guid?)group.Id).FirstOrDefaultAsync(cancellationToken);
        // A project with no groups at all cannot have templates created.
        return firstAvailableGroupId ?? throw new InvalidOperationException("В проекте нет ни одной группы свойств — создайте группу перед созданием шаблонов.");
    }
}
