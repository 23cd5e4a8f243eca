/*
 * Builds the list of process properties offered to a user. Active property templates the user may
 * see become view models, and fixed system entries are added depending on settings, static rules
 * and read rights on allocation and task mining. The list is then reordered, and cascade copies
 * get shifted ids. GetBpPropsAsync is the only public entry; it calls the private steps in a fixed
 * order, and they all work on one list in place. System entries come from the nested
 * SystemProperties class as shared static instances, so every call returns the same objects for
 * them.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.Core.Permission;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Core.Settings.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels;

namespace WelveLia.Services;

public class BusinessProcessesService
{
    /// <summary>
    /// Used only to load BaseTypes, which maps a template's TypeId to its editor type and data
    /// type.
    /// </summary>
    private readonly PSDatabaseContext _db;
    private readonly IPropertyTemplateService _propertyTemplateService;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly ISettingsService _settingsService;
    private readonly ISystemStaticRulesService _staticRulesService;
    
    /// <summary>
    /// No argument is checked for null, so a missing dependency fails only when it is first used.
    /// </summary>
    public BusinessProcessesService(
        PSDatabaseContext db, 
        IPropertyTemplateService propertyTemplateService,
        ISettingsService settingsService,
        ISystemStaticRulesService staticRulesService,
        IAccessEvaluationService accessEvaluationService
        )
    {
        _db = db;
        _propertyTemplateService = propertyTemplateService;
        _accessEvaluationService = accessEvaluationService;
        _settingsService = settingsService;
        _staticRulesService = staticRulesService;
        _accessEvaluationService = accessEvaluationService;
    }

    /// <summary>
    /// Получить свойства процесса
    /// </summary>
    /// <param name="user">пользователь</param>
    /// <param name="cancelToken">токен отмены</param>
    /// <returns>Модели свойств</returns>
    public async Task<List<BpPropViewModel>> GetBpPropsAsync(UserDto user, CancellationToken cancelToken)
    {
        // Template entries come first; the list may be empty when the user has no active
        // templates, and the system entries are still added.
        var result = await GetAvailableBusinessProperties(user, cancelToken);
        var permissions = await _accessEvaluationService.GetPermissions(user, null, cancelToken);
        
        // Read rights on these two sections decide whether the allocation and task mining entries
        // are appended.
        var hasAccessToAllocation = permissions.CanRead("allocation");
        var hasAccessToTaskMining = permissions.CanRead("task-mining");
        
        // System entries must be added before sorting so that SortProperties can move number,
        // name, element type and links to the front.
        await AddSystemProperties(result, hasAccessToAllocation, hasAccessToTaskMining);
        
        SortProperties(result);
        
        // This runs last, so the sort still sees cascade copies with the same Id as their
        // primaries, and their shift by 1000 does not affect ordering.
        UnifyCascadePropertyIds(result);

        return result;
    }

    /// <summary>
    /// Сортировка свойств
    /// </summary>
    /// <param name="models">Список свойств</param>
    private static void SortProperties(List<BpPropViewModel> models)
    {
        // Fixed front order. The Description and Technology keys are listed too, so any entry
        // carrying those Ids also moves forward.
        int[] firstKeys =
        [
            SystemProperties.NumberProperty.Id,
            SystemProperties.NameProperty.Id,
            SystemProperties.NotationElementNameProperty.Id,
            SystemProperties.LinksProperty.Id,
            SystemProperties.DescriptionProperty.Id,
            SystemProperties.TechnologyProperty.Id
        ];

        // OrderBy is stable, so entries sharing one key keep their relative order; keys absent
        // from the list leave no gap.
        var first = models
            .Where(m => firstKeys.Contains(m.Id))
            .OrderBy(m => Array.IndexOf(firstKeys, m.Id))
            .ToList();

        var idsFirst = first.Select(m => m.Id).ToHashSet();

        // The remainder is split by IsSystem, each part keeping its previous relative order, with
        // system entries placed ahead of the others.
        var restSystem = models
            .Where(m => !idsFirst.Contains(m.Id) && m.IsSystem)
            .ToList();

        var restNotSystem = models
            .Where(m => !idsFirst.Contains(m.Id) && !m.IsSystem)
            .ToList();

        // The list is rebuilt in place because the caller keeps using the same reference.
        models.Clear();
        models.AddRange(first);
        models.AddRange(restSystem);
        models.AddRange(restNotSystem);
    }

    /// <summary>
    /// Унификация id каскадных свойств
    /// </summary>
    /// <param name="properties">Свойства</param>
    private static void UnifyCascadePropertyIds(IReadOnlyCollection<BpPropViewModel> properties)
    {
        var cascadeProps = properties.Where(p => p.IsCascadeProperty).ToArray();
        foreach (var cascadeProp in cascadeProps)
        {
            // Example: the cascade copy of template 42 becomes 1042 while the primary stays 42.
            // The copy is a separate instance made with a with expression, so the primary is not
            // changed.
            cascadeProp.Id += 1000;
        }
    }

    private async Task<List<BpPropViewModel>> GetAvailableBusinessProperties(UserDto user, CancellationToken cancellationToken = default)
    {
        var propertyTemplates = await _propertyTemplateService.GetAvailablePropertyTemplatesAsync(user, cancellationToken);
        
        // Inactive templates are dropped and the rest are ordered by Id; this order holds among
        // template entries until SortProperties groups them.
        var propertyTemplatesArr = propertyTemplates
            .Where(p => p.IsActive)
            .OrderBy(p => p.Id)
            .ToArray();

        var models = new List<BpPropViewModel>();

        // Returning early skips the BaseTypes query when no template needs a type lookup.
        if (propertyTemplatesArr.Length == 0)
        {
            return models;
        }

        // All base types are loaded once and matched in memory for every template.
        var baseTypes = await _db.BaseTypes.ToListAsync(cancellationToken);
        
        foreach (var propertyTemplate in propertyTemplatesArr)
        {
            if (propertyTemplate.DataSetPropertyTemplate == null)
            {
                // SingleOrDefault throws if two base types share a PropertyTypeId; when there is
                // no match, Type and BaseType stay null.
                var baseType = baseTypes.SingleOrDefault(y => y.PropertyTypeId == propertyTemplate.TypeId);
                var model = new BpPropViewModel
                {
                    Id = propertyTemplate.Id,
                    Name = propertyTemplate.Name,
                    DisplayName = propertyTemplate.DisplayName,
                    Type = baseType?.EditorType,
                    TypeId = propertyTemplate.TypeId,
                    BaseType = baseType?.DataType,
                    IsSystem = propertyTemplate.IsSystem,
                    IsInheritance = propertyTemplate.IsInheritance
                };
                models.Add(model);
            }
            else
            {
                // Templates backed by a data set are shown as directories whatever their base
                // type, and IsSystem is not copied in this branch.
                var model = new BpPropViewModel
                {
                    Id = propertyTemplate.Id,
                    Name = propertyTemplate.Name,
                    DisplayName = propertyTemplate.DisplayName,
                    Type = "directory",
                    BaseType = "directory",
                    TypeId = propertyTemplate.TypeId,
                    IsInheritance = propertyTemplate.IsInheritance
                };
                
                models.Add(model); //основное каскадное свойство
                
                if (propertyTemplate.DataSetPropertyTemplate.IsCascade)
                {   
                    // The copy keeps the primary's Id for now, because UnifyCascadePropertyIds
                    // shifts it later. Its name is built from the original Id, e.g. Name region
                    // and Id 42 give region_cascade_42.
                    models.Add(model with
                    {
                        Id = model.Id, Name = $"{model.Name}_cascade_{model.Id}",
                        IsCascadeProperty = true
                    }); //вторичное каскадное свойство
                }
            }
        }

        return models;
    }
    
    /// <summary>
    /// Fixed entries that do not come from templates. Each uses TypeId 0 and an Id hard-coded here,
    /// which SortProperties matches by value.
    /// </summary>
    private static class SystemProperties
    {
        /// <summary>
        /// Свойства аллокаций
        /// </summary>
        internal static readonly BpPropViewModel[] AllocationProperties =
        [
            new()
            {
                Id = 998, TypeId = 0,
                BaseType = "allocation",
                DisplayName = "Аллокации",
                Name = "allocation",
                Type = "allocation"
            },
            new()
            {
                Id = 999, TypeId = 0,
                BaseType = "allocationValue",
                DisplayName = "Значения аллокации",
                Name = "allocationValue",
                Type = "allocationValue"
            }
        ];
        
        /// <summary>
        /// Свойство Типа процесса
        /// </summary>
        internal static readonly BpPropViewModel NotationElementNameProperty = new()
        {
            Id = -5, TypeId = 0,
            Name = "notationElementName",
            DisplayName = "Тип элемента",
            Type = "notationElementNameValue",
            BaseType = "notationElementNameValue",
        };
        
        /// <summary>
        /// Свойство Ссылки в процессах
        /// </summary>
        internal static readonly BpPropViewModel LinksProperty = new()
        {
            Id = -2, TypeId = 0,
            Name = "processLinks",
            DisplayName = "Ссылка в процессах",
            Type = "processLinksValue",
            BaseType = "processLinksValue",
            
        };
        
        /// <summary>
        /// Свойство Технологии
        /// </summary>
        internal static readonly BpPropViewModel TechnologyProperty = new()
        {
            Id = -8, TypeId = 0,
            Name = "system_technology",
            DisplayName = "Технология",
            Type = "string",
            BaseType = "string",
        };
        
        /// <summary>
        /// Свойство описания
        /// </summary>
        internal static readonly BpPropViewModel DescriptionProperty = new()
        {
            Id = -7, TypeId = 0,
            Name = "system_description",
            DisplayName = "Описание",
            Type = "string",
            BaseType = "string"
        };

        /// <summary>
        /// Свойство "Название процесса"
        /// </summary>
        internal static readonly BpPropViewModel NameProperty = new()
        {
            Id = -3, TypeId = 0,
            Name = "process_name",
            DisplayName = "Название процесса",
            Type = "string",
            BaseType = "string"
        };

        /// <summary>
        /// Свойство "Номер процесса"
        /// </summary>
        internal static readonly BpPropViewModel NumberProperty = new()
        {
            Id = -4, TypeId = 0,
            Name = "process_number",
            DisplayName = "Номер процесса",
            Type = "string",
            BaseType = "string"
        };

        /// <summary>
        /// Свойство "Статус согласования"
        /// </summary>
        internal static readonly BpPropViewModel ApprovalStageProperty = new()
        {
            Id = -1, TypeId = 0,
            Name = "approval_stage",
            DisplayName = "Статус согласования",
            Type = "approvalStage",
            BaseType = "approvalStage"
        };

        /// <summary>
        /// Свойство "Дата согласования"
        /// </summary>
        internal static readonly BpPropViewModel ApprovalDateProperty = new()
        {
            Id = -6, TypeId = 0,
            Name = "approval_date",
            DisplayName = "Дата согласования",
            Type = "date",
            BaseType = "date"
        };
        
        /// <summary>
        /// Свойства TaskMining
        /// </summary>
        internal static readonly BpPropViewModel[] TaskMiningProperties =
        [
            new()
            {
                Id = 990, TypeId = 0,
                BaseType = "automationComplexity",
                DisplayName = "Сложность автоматизации",
                Name = "automationComplexity",
                Type = "automationComplexity"
            },
            new()
            {
                Id = 990, TypeId = 0,
                BaseType = "fte",
                DisplayName = "ПШЕ после автоматизации",
                Name = "fte",
                Type = "fte"
            }
        ];
    }
    
    /// <summary>
    /// Добавление системных свойств
    /// </summary>
    /// <param name="models">Свойства на добавление</param>
    private async Task AddSystemProperties(List<BpPropViewModel> models, bool hasAccessToAllocation, bool hasAccessToTaskMining)
    {
        // The two approval entries depend on the agreement (approval) setting.
        var useApproval = await _settingsService.IsSettingEnabled(SettingsKey.agreement);

        // Each Insert at index 0 pushes earlier entries right, so the approval entries inserted
        // first end up after the others. The front then reads NotationElementName, Name, Number,
        // Links, ApprovalDate, ApprovalStage, followed by the templates.
        if (useApproval)
        {
            models.Insert(0, SystemProperties.ApprovalStageProperty);
            models.Insert(0, SystemProperties.ApprovalDateProperty);
        }
        
        // Links is inserted only when the static rules enable links; otherwise SortProperties has
        // no Links entry to place.
        if (_staticRulesService.IsLinkEnabled())
        {
            models.Insert(0, SystemProperties.LinksProperty);
        }
        
        // These three entries are added on every call, whatever the settings or rights.
        models.Insert(0, SystemProperties.NumberProperty);
        models.Insert(0, SystemProperties.NameProperty);
        models.Insert(0, SystemProperties.NotationElementNameProperty);

        // Allocation and task mining entries go to the end, after the templates.
        if (hasAccessToAllocation)
        {
            // AddRange adds the shared static instances rather than copies, so any change made to
            // them would show in later calls.
            models.AddRange(SystemProperties.AllocationProperties);
        }
        
        if (hasAccessToTaskMining)
        {
            models.AddRange(SystemProperties.TaskMiningProperties);
        }
    }
}
