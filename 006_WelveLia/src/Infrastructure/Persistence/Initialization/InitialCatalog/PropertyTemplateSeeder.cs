/*
 * Adds the default property templates that the database is missing, by name, and leaves existing
 * ones untouched. InitializeAsync loads the stored default templates into a dictionary keyed by
 * name. It then resolves four base types by their fixed names and maps them to the short type
 * codes used by DefaultPropertyTemplates. For every name that is not yet stored, it builds a
 * template whose property type comes from that map. All new templates are saved in one call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Resources;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Constants;

namespace WelveLia.Infrastructure.Persistence.Initialization.InitialCatalog;

public class PropertyTemplateSeeder : CustomSeeder, ICustomSeeder
{
    private readonly ILogger<PropertyTemplateSeeder> _logger;

    public PropertyTemplateSeeder(
        ILogger<PropertyTemplateSeeder> logger,
            PSDatabaseContext dbContext, IServiceProvider serviceProvider,
            ISystemStaticRulesService staticRulesService,
        IStringLocalizer<SharedResource> localizerShared
        )
        : base(logger, dbContext, serviceProvider,
            staticRulesService, localizerShared)
    {
        _logger = logger;
        // Sets the Priority inherited from CustomSeeder; RecordingRulesSeeder sets 500.
        Priority = 12;
    }

    public override async Task InitializeAsync(
        PSDatabaseContext
        dbContext,
       CancellationToken cancellationToken)
    {
        _logger.LogInformation("PropertyTemplateSeeder: InitializeAsync: Инициализация началась");

        // Only templates flagged DefaultProperty are loaded, untracked. ToDictionaryAsync throws
        // if two of them share a Name.
        var propertyTemplates = await dbContext.PropertyTemplates
            .AsNoTracking()
            .Where(x => x.DefaultProperty)
            .ToDictionaryAsync(template => template.Name, template => template, cancellationToken);

        // FirstAsync throws when no base type has this name, so these base types must already
        // exist. Include loads PropertyType, which the new templates reference.
        var fileType = await dbContext.BaseTypes.Include(baseType => baseType.PropertyType)
            .FirstAsync(v => v.Name == "Файл", cancellationToken);

        var stringType = await dbContext.BaseTypes.Include(baseType => baseType.PropertyType)
            .FirstAsync(v => v.Name == "Текст", cancellationToken);

        var decimalType = await dbContext.BaseTypes.Include(baseType => baseType.PropertyType)
            .FirstAsync(v => v.Name == "Десятичное число", cancellationToken);

        var timeType = await dbContext.BaseTypes.Include(baseType => baseType.PropertyType)
            .FirstAsync(v => v.Name == "Время", cancellationToken);

        // Keys are the codes returned by DefaultPropertyTemplates.TYPE_BY_NAME; a code missing
        // here makes the indexer throw KeyNotFoundException.
        var baseTypesMap = new Dictionary<string, BaseType>
        {
            { "file", fileType },
            { "string", stringType },
            { "decimal", decimalType },
            { "time", timeType }
        };

        _logger.LogInformation("PropertyTemplateSeeder: InitializeAsync: Получены propertyTemplates {propertyTemplates}",propertyTemplates.Count);

        var newPropertyTemplates = new List<PropertyTemplate>();
        var templates = DefaultPropertyTemplates.GetAll();
        // Presence is checked by name only, so a stored template keeps its old display name,
        // visibility and type on later runs.
        foreach (string templateName in templates)
        {
            if (!propertyTemplates.ContainsKey(templateName))
            {
                // System templates are created hidden, for example isSystem true gives Visible
                // false.
                var isSystem = DefaultPropertyTemplates.IsSystem(templateName);
                var newPropertyTemplate = new PropertyTemplate
                {
                    Name = templateName,
                    DisplayName = DefaultPropertyTemplates.DISPLAY_NAME_BY_NAME[templateName],
                    Visible = !isSystem,
                    DefaultProperty = true,
                    Type = baseTypesMap[DefaultPropertyTemplates.TYPE_BY_NAME[templateName]].PropertyType
                };

                newPropertyTemplates.Add(newPropertyTemplate);
            }
        }

        // SaveChangesAsync runs only when at least one template was built.
        if (newPropertyTemplates.Count != 0)
        {
            await dbContext.PropertyTemplates.AddRangeAsync(newPropertyTemplates, cancellationToken);
            await dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("PropertyTemplateSeeder: InitializeAsync: Данные успешно загружены");
        }
        else
        {
            Logger.LogInformation("PropertyTemplateSeeder: InitializeAsync: Нет новых данных для добавления.");
        }
    }
}
