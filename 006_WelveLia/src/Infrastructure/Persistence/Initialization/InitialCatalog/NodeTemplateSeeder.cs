/*
 * Ensures one NodeTemplate with a fixed root name exists. It queries for that exact name, queues a
 * single new template when none matches, and saves only if something was queued. Unlike the level
 * seeder, it checks by name, so other templates in the table do not block the insert. The
 * constructor sets Priority to 150.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Infrastructure.Persistence.Initialization.InitialCatalog;

public class NodeTemplateSeeder : CustomSeeder, ICustomSeeder
{
    public NodeTemplateSeeder(ILogger<NodeTemplateSeeder> logger, PSDatabaseContext dbContext, 
        IServiceProvider serviceProvider, ISystemStaticRulesService staticRulesService, IStringLocalizer<SharedResource> localizerShared) : base(logger, dbContext, serviceProvider, staticRulesService, localizerShared)
    {
        Priority = 150;   
    }

    public override async Task InitializeAsync(PSDatabaseContext dbContext, CancellationToken cancellationToken)
    {
        Logger.LogInformation($"NodeTemplates: InitializeAsync: Инициализация началась");
        
        Db = dbContext;
        
        // This is an exact string match on Name. If the stored name is renamed or spelled
        // differently, the next run adds a second root template.
        var rootNodeExists = await dbContext.NodeTemplates.AnyAsync(x => x.Name == "Корневой уровень", 
            cancellationToken);

        var newNodeList = new List<NodeTemplate>();
        
        if (!rootNodeExists)
        {
            newNodeList.Add(new NodeTemplate()
            {
                Name = "Корневой уровень"
            });
            Logger.LogInformation($"NodeTemplates: InitializeAsync: Добавлен новый NodeTemplate");
        }

        // The list holds at most one entry, so the save runs only when the root template was
        // missing.
        if (newNodeList.Count > 0)
        {
            await dbContext.NodeTemplates.AddRangeAsync(newNodeList, cancellationToken);
            await dbContext.SaveChangesAsync(cancellationToken);
            Logger.LogInformation($"NodeTemplates: InitializeAsync: Данные успешно сохранены в БД.");
        }
        else
        {
            Logger.LogInformation($"NodeTemplates: InitializeAsync: Нет новых данных для добавления.");
        }
    }
}
