using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.MapConfiguration
{
    public partial class DisplaySettingsService : IDisplaySettingsService, IScopedService
    {
        /// <summary>
        /// Returns a <see cref="IReadOnlyCollection{LevelItemDto}"/> with id and all available notation <see cref="Level"/> names.
        /// <para>Rückgabe einer <see cref="IReadOnlyCollection{LevelItemDto}"/> mit der Id und allen verfügbaren Notationstufen-Namen.</para>
        /// </summary>
        public async Task<IReadOnlyCollection<LevelItemDto>> GetAvailableLevelSettings(CancellationToken cancellationToken = default)
        {
            var levelSettings = await GetLevelSettings(cancellationToken);
            var levelNotationIds = await GetLevelSettingsNotationIds(cancellationToken);
            var availableNotationNames = _staticRulesService.GetNotations();

            // Only id and name are fetched, and the name check below runs in memory on this array
            // rather than in the database query.
            var notations = await _dbContext.Notations
                .AsNoTracking()
                .Select(p => new { p.Id, p.Name })
                .ToArrayAsync(cancellationToken);

            // Maps the rule configuration's enabled notation names to database ids. A notation
            // whose name the configuration does not contain is dropped.
            var availableNotationIds = notations
                .Where(p => availableNotationNames.ContainsNotation(p.Name))
                .Select(p => p.Id)
                .ToArray();

            // Every level stays as a key, even if none of its notations are enabled; it then gets
            // an empty array. Example: level 1 allows notations [3, 5], only 5 is enabled, so
            // level 1 keeps [5].
            levelNotationIds = levelNotationIds.ToDictionary(
                k => k.Key,
                v => v.Value.Where(p => availableNotationIds.Contains(p)).ToArray()
            );

            return GetLevelSettingItemDtos(levelSettings, levelNotationIds);
        }

        // Notation Element Display Settings

        private record DataSetPropertyInnerDto(int Id, bool IsUnlimitedOutputValues, Guid DataSetId, bool ShowMainColumnTitle,
            bool ShowAdditionalColumnTitle, DataSetFieldInnerDto? AdditionalField = null);
        private record DataSetFieldInnerDto(Guid Id, string Name, string? Alias, string DataType, bool IsPrimaryKey);
        private record NotationInnerDto(int Id, string Name, bool IsActive, bool IsRulesActive);
        private record NotationElementInnerDto(int Id, string Name, string DisplayName, bool IsActive, string Type,
            string SubType, int? NotationId, bool CanHaveChildren, NotationElementStyleInnerDto Style);
        /// <summary>
        /// Private record to store notation element style properties
        /// <br/><br/>
        /// Privatrecord zur Speicherung von Notation Element Style-Eigenschaften
        /// </summary>
        private partial record NotationElementStyleInnerDto(
            Guid Id, int Width, int Height, string TextColor, string FillColor, string BorderColor,
            string BorderType, bool IsBorderDashed, int FontSize, bool IsFontBold, bool IsFontItalic,
            bool IsFontUnderline, bool IsFontStrikethrough)
        { }

        // Node Template Display Settings

        /// <summary>
        /// Private record to store node template properties
        /// <br/><br/>
        /// Privatrecord zur Speicherung von Node Template-Eigenschaften
        /// </summary>
        private record NodeTemplateInnerDto(
            int Id, int? NotationElementId, int? LevelId, bool IsChildNodesActivated, int LayoutType)
        { }
    }
}
