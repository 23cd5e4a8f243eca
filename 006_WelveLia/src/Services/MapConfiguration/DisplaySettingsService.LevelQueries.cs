/*
 * Three private query helpers of the display settings service read configuration from the database
 * context, each as one asynchronous Entity Framework Core query that honors the caller's
 * cancellation token. Two of them map each level settings id to the ids of a related collection.
 * The third loads every property template as a flat DTO, with optional nested DTOs for related
 * data. They share only the injected context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.MapConfiguration
{
    public partial class DisplaySettingsService : IDisplaySettingsService, IScopedService
    {
        /// <summary>
        /// Maps each level settings id to the ids of its notation elements. The projection is built
        /// inside the query, so related ids come back without loading whole entities. A level with
        /// no notation elements still gets an entry, holding an empty array.
        /// </summary>
        private Task<Dictionary<int, int[]>> GetLevelSettingsNotationElementIds(CancellationToken cancellationToken)
            => _dbContext.LevelSettings
                .Select(p => new
                {
                    p.Id,
                    NotationElementIds = p.NotationElements.Select(ne => ne.Id).ToArray()
                })
                .ToDictionaryAsync(k => k.Id, v => v.NotationElementIds, cancellationToken);

        /// <summary>
        /// Same shape as the notation element lookup, but collects the ids of each level's
        /// templates. A level with no templates maps to an empty array.
        /// </summary>
        private Task<Dictionary<int, int[]>> GetLevelSettingsNodeTemplateIds(CancellationToken cancellationToken)
               => _dbContext.LevelSettings
                .Select(p => new
                {
                    p.Id,
                    NodeTemplateIds = p.Templates.Select(t => t.Id).ToArray()
                })
                .ToDictionaryAsync(k => k.Id, v => v.NodeTemplateIds, cancellationToken);

        /// <summary>
        /// Returns all property templates, unfiltered. Each null check decides between a nested DTO
        /// and null. For example, a template with a data set setting but no additional field yields
        /// a DataSetPropertyInnerDto whose last argument is null.
        /// </summary>
        private Task<PropertyTemplateInnerDto[]> GetAllPropertyTemplates(CancellationToken cancellationToken) => _dbContext.PropertyTemplates
            .Select(p => new PropertyTemplateInnerDto(
                p.Id,
                p.Name,
                p.Order,
                p.DefaultProperty,
                p.IsRequired,
                p.Comment,
                p.Value,
                p.Visible,
                p.IsMulti,
                p.IsInheritance,
                p.PropertyTemplateGroupId,
                p.DisplayName,
                p.TypeId,
                p.DataSetPropertyTemplate != null
                    ? new DataSetPropertyInnerDto(
                        p.DataSetPropertyTemplate!.Id,
                        p.DataSetPropertyTemplate.UnlimitedOutputValues,
                        p.DataSetPropertyTemplate.DataSetId,
                        p.DataSetPropertyTemplate.ShowMainColumnTitle,
                        p.DataSetPropertyTemplate.ShowAdditionalColumnTitle,
                        p.DataSetPropertyTemplate.AdditionalField != null ?
                            new DataSetFieldInnerDto(
                                p.DataSetPropertyTemplate.AdditionalField!.Id,
                                p.DataSetPropertyTemplate.AdditionalField!.Name,
                                p.DataSetPropertyTemplate.AdditionalField!.Alias,
                                p.DataSetPropertyTemplate.AdditionalField!.DataType,
                                p.DataSetPropertyTemplate.AdditionalField!.IsPrimaryKey) : null) : null,
                p.OrgStructureTemplate != null ?
                    new OrgStructTemplateDto(
                        p.OrgStructureTemplate!.ShowIsAdditionalInfo,
                        p.OrgStructureTemplate!.MultiplyValues) : null))
            .ToArrayAsync(cancellationToken);
    }
}
