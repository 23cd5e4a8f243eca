/*
 * Creates object type definitions for a business process from the object columns declared in a
 * column mapping. Existing definitions for the process are loaded once, then the columns are
 * walked in order. Empty entries, the reserved "Case" name, repeated names and names that are
 * already defined are skipped, with warnings for most of these cases. New rows are saved in a
 * single SaveChanges call. The result carries the number of types created and the collected
 * warnings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Итог <see cref="IObjectTypeColumnUpserter"/>: сколько типов заведено и что пропущено с объяснением.
/// </summary>
public readonly record struct ObjectColumnUpsertResult(int Created, IReadOnlyList<string> Warnings);

/// <summary>
/// Реализация <see cref="IObjectTypeColumnUpserter"/> поверх EF: объявленные в маппинге колонки-объекты
/// заводятся типами объектов БП.
/// </summary>
public sealed class ObjectTypeColumnUpserter : IObjectTypeColumnUpserter
{
    private readonly AiDbContext dbContext;
    private readonly ILogger<ObjectTypeColumnUpserter> logger;

    public ObjectTypeColumnUpserter(AiDbContext dbContext, ILogger<ObjectTypeColumnUpserter> logger)
    {
        this.dbContext = dbContext;
        this.logger = logger;
    }

    public async Task<ObjectColumnUpsertResult> UpsertAsync(
        Guid businessProcessId,
        IReadOnlyList<ObjectColumnMapping> objectColumns,
        string sourceSystemTag,
        Guid ownerUserId,
        CancellationToken cancellationToken = default)
    {
        var existing = await dbContext.ObjectTypeDefinitions
            .Where(definition => definition.BusinessProcessId == businessProcessId)
            .ToListAsync(cancellationToken);

        var warnings = new List<string>();
        // Names are compared case-insensitively, so "Order" and "order" count as one type, and the
        // first declaration wins.
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var created = 0;

        foreach (var objectColumn in objectColumns)
        {
            var typeName = objectColumn.TypeName.Trim();
            var column = objectColumn.Column.Trim();
            // Entries whose type or column is blank after trimming are dropped silently, with no
            // warning.
            if (typeName.Length == 0 || column.Length == 0)
            {
                continue;
            }

            if (string.Equals(typeName, "Case", StringComparison.OrdinalIgnoreCase))
            {
                // «Case» — бэкбон кейсов, а не объектный тип.
                warnings.Add($"Тип «Case» зарезервирован под бэкбон кейсов — колонка «{column}» пропущена.");
                continue;
            }

            // Unlike "Case", an "Employee" declaration is not skipped. The warning is added and
            // the type is still created below if it is new.
            if (string.Equals(typeName, "Employee", StringComparison.OrdinalIgnoreCase))
            {
                // «Employee» — производный тип: объявление учитывается, но с предупреждением.
                warnings.Add($"«Employee» — производный тип: связи появятся после подтверждения привязок исполнителей к сотрудникам в резолвере, а не из колонки «{column}».");
            }

            // This runs after the "Case" check, so a skipped "Case" entry is never recorded as
            // declared.
            if (!declared.Add(typeName))
            {
                warnings.Add($"Тип «{typeName}» объявлен в маппинге несколько раз — учтено первое объявление.");
                continue;
            }

            // An existing type is never overwritten. If its extraction rule already contains this
            // column, it is skipped silently; otherwise a warning tells the user to edit the type
            // in the editor.
            var current = existing.FirstOrDefault(definition => string.Equals(definition.TypeName, typeName, StringComparison.OrdinalIgnoreCase));
            if (current is not null)
            {
                if (!ObjectIdExtractionJson.ContainsAttribute(current.IdExtractionJson, column))
                {
                    warnings.Add($"Тип «{typeName}» уже определён с другим правилом извлечения — объявление колонки «{column}» пропущено, правьте тип в редакторе.");
                }

                continue; // Существующий тип не перезаписывается.
            }

            // New types are Artifact, in scope, not a case identifier, with an empty filter list,
            // and both timestamps set to the current UTC time.
            var definition = new ObjectTypeDefinition
            {
                BusinessProcessId = businessProcessId,
                OwnerUserId = ownerUserId,
                TypeName = typeName,
                Category = ObjectTypeCategory.Artifact,
                SourceSystem = sourceSystemTag,
                IdExtractionJson = ObjectIdExtractionJson.Build(column, typeName),
                IsCaseIdentifier = false,
                IsInScope = true,
                AttributeFiltersJson = "[]",
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
            };

            dbContext.ObjectTypeDefinitions.Add(definition);
            existing.Add(definition);
            created++;
        }

        // The database is touched only when at least one type was added.
        if (created > 0)
        {
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        // Log output is written only when something was created or warned about. A run where every
        // entry was skipped silently logs nothing.
        if (created > 0 || warnings.Count > 0)
        {
            logger.LogInformation(
                "ObjectTypeColumnUpserter: BP {BusinessProcessId} источник {SourceSystemTag} — создано {Created} типов, предупреждений {WarningCount}",
                businessProcessId, sourceSystemTag, created, warnings.Count);
        }

        return new ObjectColumnUpsertResult(created, warnings);
    }
}
