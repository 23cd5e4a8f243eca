/*
 * Builds a downloadable map configuration package from the current user's display settings.
 * ExportConfiguration reads notations, notation elements, levels, property templates and node
 * templates once. It then copies the selected parts into export objects that refer to each other
 * by name or level number instead of by id. The request flags decide which lists are filled, and
 * node templates need both flags. PSExportModel.Create wraps the lists, DataExporter serializes
 * them, and a success entry goes to the security audit log before the bytes are returned.
 */
using WelveLia.Models.Audit;
using System.Security.Claims;
using WelveLia.Application.DTOs.ProcessModeling;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Export;
using WelveLia.PmmCore.Schema;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Map;
using WelveLia.ViewModels.Map.Export;
using WelveLia.PmmTools;

namespace WelveLia.Services
{
    public class PSModelService(ISecurityAuditService securityAuditService, IDisplaySettingsService displaySettingsService) : Interfaces.IPSModelService, IScopedService
    {
        private ISecurityAuditService _securityAuditService = securityAuditService;
        private IDisplaySettingsService _displaySettingsService = displaySettingsService;

        /// <summary>
        /// Returns the file bytes. When both flags are false, the package still holds a
        /// configuration with three empty lists.
        /// </summary>
        public async Task<byte[]> ExportConfiguration(ConfigurationExportViewModel exportModel, ClaimsPrincipal user, CancellationToken cancellationToken)
        {
            UserDto currentUser = new(user);

            // Every notation, level and property lookup below comes from this single call, keyed
            // by id.
            DisplaySettingsViewModel displaySettings = await _displaySettingsService.GetAllEntities(currentUser, cancellationToken);
            var notations = displaySettings.Entities.Notations;
            var notationElements = displaySettings.Entities.NotationElements;
            var levels = displaySettings.Entities.Levels;
            var propertyTemplates = displaySettings.Entities.Properties;
            var nodeTemplates = displaySettings.Entities.NodeTemplates;

            var exportNotations = new List<ExportNotation>();
            var exportPropertyTemplates = new List<ExportPropertyTemplate>();
            var exportNodeTemplates = new List<ExportNodeTemplate>();

            if (exportModel.ExportNotation)
                foreach (var notation in notations.Values)
                {
                    exportNotations.Add(new ExportNotation()
                    {
                        Name = notation.Name,
                        IsActive = notation.IsActive,
                        Elements = notation.NotationElements.Where(ne => notationElements.ContainsKey(ne)).Select(ne => new ExportNotationElement()
                        {
                            Name = notationElements[ne].Name,
                            IsActive = notationElements[ne].IsActive,
                            Type = notationElements[ne].Type,
                            SubType = notationElements[ne].SubType,
                            DisplayName = notationElements[ne].DisplayName,
                            CanHaveChildren = notationElements[ne].CanHaveChildren,
                        }).ToList()
                    });
                }
            if (exportModel.ExportPropertyTemplate)
                foreach (var item in propertyTemplates.Values)
                {
                    exportPropertyTemplates.Add(new ExportPropertyTemplate
                    {
                        Name = item.Name,
                        DisplayName = item.DisplayName,
                        Visible = item.Visible,
                        Value = item.Value,
                        DefaultProperty = item.IsDefault,
                        IsRequired = item.IsRequired,
                        IsMulti = item.IsMulti,
                        Columns = item.Columns?.ToArray(),
                        TypeId = item.TypeId,
                    });
                }
            // Node templates refer to notation elements and property templates by name, so they
            // are exported only when both of those lists are exported too.
            if (exportModel.ExportPropertyTemplate && exportModel.ExportNotation)
                foreach (var nodeTemplate in nodeTemplates)
                {
                    // A node template with no level id or element id, or whose id is not in the
                    // settings, is skipped entirely.
                    if (nodeTemplate.Value.LevelId == null || !levels.ContainsKey(nodeTemplate.Value.LevelId.Value)) continue;
                    if (nodeTemplate.Value.NotationElementId == null || !notationElements.ContainsKey(nodeTemplate.Value.NotationElementId.Value)) continue;

                    exportNodeTemplates.Add(new ExportNodeTemplate()
                    {
                        Level = levels[nodeTemplate.Value.LevelId.Value].LevelNumber,
                        ElementName = notationElements[nodeTemplate.Value.NotationElementId.Value].Name,
                        PropertyNames = nodeTemplate.Value.Properties.Where(propertyTemplates.ContainsKey).Select(propId => propertyTemplates[propId].Name).ToArray(),
                    });
                }

            var exportModelPack = PSExportModel.Create(new Configuration()
            {
                Notations = exportNotations,
                PropertyTemplates = exportPropertyTemplates,
                NodeTemplates = exportNodeTemplates
            }, null);

            // The package is serialized in the JSON_PAKC file format.
            DataExporter dataExporter = new(Domain.ProcessModeling.Enums.PsFileFormat.JSON_PAKC, exportModelPack);
            // The audit entry is written once the package object exists, before its bytes are
            // produced.
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Export,
                ActionResult = AuditOperationResult.Success,
                Resource = "Map Configuration",
            }, cancellationToken);
            return await dataExporter.GetFileByteArray();
        }
    }
}
