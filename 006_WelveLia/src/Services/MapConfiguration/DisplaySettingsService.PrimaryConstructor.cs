/*
 * Builds the display data a UI needs for a display-setting type: the mapped setting, its widget
 * configuration groups with their widgets, a default widget list, and either report templates and
 * deviation dashboards or scripts. Display and Script follow the same steps: find the setting by
 * type id, map it with Mapster, attach the groups whose DisplaySettingTypeId matches, and fill
 * each group's widgets. MapConfiguration builds a process-instance name, ProcessModelData loads a
 * model's element structure for an instance, and Locale gathers notation elements and
 * dictionaries. Repository reads go through repoWrapper, while the process queries use the tenant
 * DbContext from multiTenantClientService directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mapster;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.MapConfiguration
{
    public partial class DisplaySettingsService(
        IRepositoryWrapper repoWrapper,
        IMultiTenantClientService multiTenantClientService,
        IUserService userService
        ) : IDisplaySettingsService,IScopedService
    {
        /// <summary>
        /// Returns the widget setup for a display-setting type. When an instance id is given, the
        /// type comes from that instance rather than from the typeId argument.
        /// </summary>
        public async Task<DisplaySettingsUiWidgetsDto> Display(int typeId,int? id)
        {
         
            if (id is not null)
            {
                var instance = await repoWrapper.ProcessInstanceRepository.SingleOrDefaultAsync(x=>x.Id==id);
                // The instance is expected to exist with its MapConfiguration available. Its
                // DisplaySettingTypeId replaces the typeId argument for every later lookup.
                typeId = instance!.MapConfiguration.DisplaySettingTypeId;
            }
            var settings = await repoWrapper.DisplaySettingsRepository.GetAllDisplaySetting();
            // All settings are loaded and the first one with a matching TypeId is taken in memory.
            // A missing match leaves null, which the Adapt call below expects never to happen.
            var typeDisplaySettings = settings.FirstOrDefault(x => x.TypeId == typeId);

            var uiWidget = typeDisplaySettings!.Adapt<DisplaySettingsUiWidgetsDto>();

            var grouping = await repoWrapper.DisplaySettingsRepository.GetAllWidgetConfigurationGroup();
            // Only groups that belong to this setting's type are kept.
            uiWidget.WidgetConfigurationGroups = grouping.Where(x => x.DisplaySettingTypeId == typeDisplaySettings.TypeId)
                .Adapt<IList<WidgetConfigurationGroupDto>>();

            // Holds the id of the group flagged as default. Zero means none was found, so the
            // check below treats only positive ids as a real default.
            int isDefault = 0;
            var groupIds = uiWidget.WidgetConfigurationGroups.Select(x=>x.Id).ToList();
            var widgetConfigurations = await repoWrapper.DisplaySettingsRepository.GetAllWidgetConfigurations();
            // Limits the widgets to this type's groups, so the First lookup inside the loop always
            // finds its group.
            widgetConfigurations = widgetConfigurations.Where(i => groupIds.Contains(i.WidgetConfigurationGroupId)).ToList();
            var widgets = widgetConfigurations.Adapt<IList<WidgetConfigurationInnerDto>>();
            
            // GroupBy yields only groups that have at least one widget. A group without widgets
            // keeps the Widgets and IsDefault values it got from mapping.
            foreach (var grouped in widgets.GroupBy(x => x.WidgetConfigurationGroupId))
            {
                var widgetGroup = uiWidget.WidgetConfigurationGroups
                    .First(i => i.Id == grouped.Key);
                widgetGroup.Widgets = grouped.Adapt<IList<WidgetConfigurationDto>>();
                // If several groups with widgets are flagged, the last one in grouping order wins.
                // For example, with groups 3 and 5 both flagged and group 3's widgets listed
                // first, isDefault ends as 5.
                if (widgetGroup.IsDefault)
                    isDefault = widgetGroup.Id;
                // Clears the flag on each group with widgets after its id has been recorded.
                widgetGroup.IsDefault = false;
            }

            // Uses the default group's widgets, or else the first group's. For example, with
            // groups [4, 9] and neither flagged, group 4's widgets are used. An empty group list
            // makes this line throw.
            uiWidget.IsDefaultWidgetConfigurationGroup =
                uiWidget.WidgetConfigurationGroups.First(i=>i.Id == (isDefault>0?isDefault:uiWidget.WidgetConfigurationGroups[0].Id)).Widgets;


            // Both lists are read by the resolved type id, not by the argument.
            uiWidget.ReportTemplates = await repoWrapper.DisplaySettingsRepository.GetAllReport(typeDisplaySettings.TypeId);
            uiWidget.DeviationDashboards = await repoWrapper.DisplaySettingsRepository.GetAllDeviationDashboard(typeDisplaySettings.TypeId);



            return uiWidget;
        }
        
        /// <summary>
        /// Builds the base and display names for a process instance, using the display setting for
        /// typeId.
        /// </summary>
        public async Task<MapConfigurationDto?> MapConfiguration(string? processInstanceName,int typeId)
        {
            // Loads every process instance with its views. Only the first instance feeds the
            // model, category and name lookups below.
            var processInstances = multiTenantClientService.DbContext().Set<ProcessInstance>()
                .Include(x => x.ProcessInstanceView).ToList();
            // With no instances, both the model and the category stay null, and the name is left
            // as read on the next lines.
            var processModel = processInstances.Count == 0 ? null : await multiTenantClientService.DbContext().Set<ProcessModel>()
                .FindAsync(processInstances.First().ProcessModelId);
            
            var processCategory = processModel == null ? null : await multiTenantClientService.DbContext().Set<ProcessCategory>()
                    .FindAsync(processModel.ProcessCategoryId);
            
            var settings = await repoWrapper.DisplaySettingsRepository.GetAllDisplaySetting();
            var typeDisplaySettings = settings.FirstOrDefault(x => x.TypeId == typeId);
            // Takes the first view's DisplayName of the first instance, or null when there are no
            // instances.
            processInstanceName = processInstances.FirstOrDefault()?.ProcessInstanceView.First().DisplayName;
            // When a model was found, replaces the name read on the previous line with the generated
            // "category \"name\" v.version " form.
            processInstanceName = processModel == null
                ? processInstanceName
                : DefaultProcessInstance(processInstanceName, processModel, processCategory);

            // A display setting with this TypeId must exist, or reading its Id fails.
            return new MapConfigurationDto()
            {
                DisplaySettingId = typeDisplaySettings!.Id,
                DisplaySettingTypeId = typeDisplaySettings.TypeId,
                ProcessInstanceBaseName = typeDisplaySettings.ProcessInstanceBaseName,
                ProcessInstanceName = processInstanceName,
            };
        }
        
        /// <summary>
        /// Returns an instance's model structure together with the given organization position. Any
        /// exception thrown inside, such as from a missing model or position, makes it return null.
        /// </summary>
        public async Task<(Domain.ProcessModeling.ProcessModel,Domain.Organization.OrganizationPosition)?> ProcessModelData(Guid? organizationPositionId, ProcessInstance processInstance)
        {
            try
            {

                // Both values are replaced below before they are used.
                Guid? ownerId = Guid.Empty;
                Guid? performerId = Guid.Empty;

                Domain.ProcessModeling.ProcessModel? processModelData = null;

                var processModel = await multiTenantClientService.DbContext()
                    .Set<Domain.ProcessModeling.ProcessModel>().FirstOrDefaultAsync(x => x.Id == processInstance.ProcessModelId);

                var organizationPosition = await multiTenantClientService.DbContext()
                    .Set<Domain.Organization.OrganizationPosition>().FirstOrDefaultAsync(x => x.Id == organizationPositionId);

                // The owner is the instance state's performer position, and the performer is the
                // requested position itself.
                ownerId = processInstance.ProcessInstanceState!.PerformerPositionId;
                performerId = organizationPosition!.Id;
                
                // When the instance runs on the published version, the live model is read.
                // Otherwise the stored version row matching the published version is read and
                // projected into a ProcessModel.
                if (processModel.PublishedVersion ==
                    processInstance.ProcessModelStaticData.ProcessModelVersion)
                {

                    var dbContext = multiTenantClientService.DbContext()
                        .Set<Domain.ProcessModeling.ProcessModel>();

                    // AsSplitQuery runs each included collection as its own query rather than as
                    // one joined query over five element collections.
                    processModelData = await dbContext
                        .Where(x => x.Id == processInstance.ProcessModelId)
                        .Include(x => x.ProcessModelRules)
                        .Include(x => x.ProcessModelElements)
                        .ThenInclude(x => x.PropertyInstances)
                        .Include(x => x.ProcessModelElements)
                        .ThenInclude(x => x.BoundaryEvents)
                        .Include(x => x.ProcessModelElements)
                        .ThenInclude(x => x.IntermediateThrowEvents)
                        .Include(x => x.ProcessModelElements)
                        .ThenInclude(x => x.SourceRelations)
                        .Include(x => x.ProcessModelElements)
                        .ThenInclude(x => x.TargetRelations)
                        .AsSplitQuery()
                        .FirstOrDefaultAsync();
                }
                else
                {
                    // The projection copies only Id, Name, DisplayName, rules and elements. Other
                    // ProcessModel members keep their defaults.
                    processModelData = await multiTenantClientService.DbContext()
                        .Set<Domain.ProcessModeling.ProcessModelVersion>()
                        .Where(x => x.ProcessModelId == processInstance.ProcessModelId && x.Version == processModel.PublishedVersion)
                        .Include(x => x.ProcessModelRules)
                        .Include(x => x.ProcessModelElements)
                        .ThenInclude(x => x.PropertyInstances)
                        .Include(x => x.ProcessModelElements)
                        .ThenInclude(x => x.BoundaryEvents)
                        .Include(x => x.ProcessModelElements)
                        .ThenInclude(x => x.IntermediateThrowEvents)
                        .Include(x => x.ProcessModelElements)
                        .ThenInclude(x => x.SourceRelations)
                        .Include(x => x.ProcessModelElements)
                        .ThenInclude(x => x.TargetRelations)
                        .Select(x => new Domain.ProcessModeling.ProcessModel()
                        {
                            Id = x.Id,
                            Name = x.Name,
                            DisplayName = x.DisplayName,
                            ProcessModelRules = x.ProcessModelRules,
                            ProcessModelElements = x.ProcessModelElements.ToList(),
                        })
                        .FirstOrDefaultAsync();
                }

                //create new updated process modelData
                var elements = processModelData.ProcessModelElements.Where(x => x.SubType != "Note" && !x.IsDeleted &&
                                                                      (x.PropertyInstances.Any(p => p.Value == ownerId)
                                                                       || x.PropertyInstances.Any(p =>
                                                                           p.Value == performerId)
                                                                       || (x.PropertyInstances.Any(p =>
                                                                               p.Value == ownerId) ==
                                                                           x.PropertyInstances.Any(p =>
                                                                               p.Value == ownerId))))
                    .ToList();
                // Replaces the loaded element list. Only elements whose SubType is not "Note" and
                // that are not deleted stay in it.
                processModelData.ProcessModelElements = elements;
                return (processModelData, organizationPosition)!;
            }
            catch (Exception e)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Flattens the elements of every notation into NotationElementsDto and adds all dictionary
        /// entities.
        /// </summary>
        public async Task<LocaleDto> Locale()
        {
            var notations = await repoWrapper.DisplaySettingsRepository.FetchAllNotations();
            
            // This stays deferred until ToList runs inside the initializer.
            var elements = notations.SelectMany(x=>x.Elements.Select(i=>i.Adapt<NotationElementsDto>()));
            var localeDto = new LocaleDto()
            {
                Elements = elements.ToList(),
                Dictionaries = repoWrapper.DictionaryRepository.GetAllEntities().Adapt<IEnumerable<DictionaryDto>>().ToList()
            };
            return localeDto;
        }
        
        /// <summary>
        /// Formats a name as category, quoted model name, then version. For example, a category
        /// with an empty DisplayName and Name "Sales", a model with a null DisplayName and Name
        /// "Order", and version "1.2.0" give Sales "Order" v.1.2.0 with a trailing space.
        /// </summary>
        private string DefaultProcessInstance(string processInstanceName, ProcessModel processModel, ProcessCategory processCategory)
        {
            var version = string.IsNullOrEmpty(processModel.PublishedVersion)
                ? ""
                : processModel.PublishedVersion.ToString();
            var name = processModel.DisplayName ?? processModel.Name;
            // Version "0.0.0" prints as an empty version, giving "v. ".
            var modelVersion = version is "0.0.0" ? "" : $"{version}";
            // A null category leaves categoryName null, so the result starts with an empty part.
            var categoryName = string.IsNullOrEmpty(processCategory?.DisplayName)
                ? processCategory?.Name
                : processCategory?.DisplayName;
            return $"{categoryName} \"{name ?? "?"}\" v.{modelVersion} ";
        }
        /// <summary>
        /// Follows the same steps as Display for the fixed type id 7, but attaches scripts instead
        /// of reports and dashboards.
        /// </summary>
        public async Task<DisplaySettingsUiWidgetsDto> Script()
        {
            var settings = await repoWrapper.DisplaySettingsRepository.GetAllDisplaySetting();
            var typeDisplaySettings = settings.FirstOrDefault(x => x.TypeId == 7);

            var uiWidget = typeDisplaySettings!.Adapt<DisplaySettingsUiWidgetsDto>();

            var grouping = await repoWrapper.DisplaySettingsRepository.GetAllWidgetConfigurationGroup();
            uiWidget.WidgetConfigurationGroups = grouping.Where(x => x.DisplaySettingTypeId == typeDisplaySettings.TypeId)
                .Adapt<IList<WidgetConfigurationGroupDto>>();

            int isDefault = 0;
            var groupIds = uiWidget.WidgetConfigurationGroups.Select(x=>x.Id).ToList();
            var widgetConfigurations = await repoWrapper.DisplaySettingsRepository.GetAllWidgetConfigurations();
            widgetConfigurations = widgetConfigurations.Where(i => groupIds.Contains(i.WidgetConfigurationGroupId)).ToList();
            var widgets = widgetConfigurations.Adapt<IList<WidgetConfigurationInnerDto>>();
            
            foreach (var grouped in widgets.GroupBy(x => x.WidgetConfigurationGroupId))
            {
                var widgetGroup = uiWidget.WidgetConfigurationGroups
                    .First(i => i.Id == grouped.Key);
                widgetGroup.Widgets = grouped.Adapt<IList<WidgetConfigurationDto>>();
                if (widgetGroup.IsDefault)
                    isDefault = widgetGroup.Id;
                widgetGroup.IsDefault = false;
            }

            uiWidget.IsDefaultWidgetConfigurationGroup =
                uiWidget.WidgetConfigurationGroups.First(i=>i.Id == (isDefault>0?isDefault:uiWidget.WidgetConfigurationGroups[0].Id)).Widgets;

            // Scripts are read by the matched setting's TypeId.
            uiWidget.Scripts = await repoWrapper.DisplaySettingsRepository.GetAllScripts(typeDisplaySettings.TypeId);
            
            return uiWidget;
        }
        private partial record PropertyTemplateInnerDto;

    }

    /// <summary>
    /// Holds the fallback instance name.
    /// </summary>
    public static class DisplaySettingConstants
    {
#pragma warning disable CA1707
        /// <summary>
        /// Same shape as the DefaultProcessInstance output, with "?" in place of the model name and
        /// version and TextLocalize.ProcessInstance as the leading part.
        /// </summary>
        public static readonly string DefaultProcessInstance = $"{TextLocalize.ProcessInstance} \"?\" v.? ";
    }
}
