using Microsoft.Extensions.Logging;
using WelveLia.AI.Services.Ingestion;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Services.OrgStructure;

/// <summary>
/// Scoped-сервис демо-посева ОШС (<see cref="IOrgStructureDemoSeeder"/>): сначала удаляет существующую ОШС
/// тенанта (если есть), затем создаёт новый скелет и вставляет сгенерированные строки через штатные API.
/// </summary>
public sealed class OrgStructureDemoSeeder : IOrgStructureDemoSeeder, IScopedService
{
    private readonly IDataSetFacade dataSetFacade;
    private readonly ITableManagementService tableManagementService;
    private readonly ILogger<OrgStructureDemoSeeder> logger;

    public OrgStructureDemoSeeder(
        IDataSetFacade dataSetFacade,
        ITableManagementService tableManagementService,
        ILogger<OrgStructureDemoSeeder> logger)
    {
        this.dataSetFacade = dataSetFacade;
        this.tableManagementService = tableManagementService;
        this.logger = logger;
    }

    /// <summary>
    /// Deletes first, then builds and creates, then inserts in plan order. The delete runs before
    /// the new plan is built, so an exception in Build or any later step comes after the old
    /// structure is gone.
    /// </summary>
    public async Task SeedAsync(DemoOrgStructure org, Guid userId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(org);

        // Демо-сценарий полностью перезаписывает состав ОШС,
        // поэтому существующий скелет (если есть) удаляем до создания (деструктивно — лог уровня Warning).
        try
        {
            // Only NotFoundException is treated as "nothing to delete". Any other error propagates
            // before the skeleton is created.
            await dataSetFacade.DeleteOrgStructSkeletonAsync(ct);
            logger.LogWarning(
                "OrgStructureDemoSeeder: существующая ОШС тенанта УДАЛЕНА (деструктивная замена демо-сценарием).");
        }
        catch (NotFoundException)
        {
            // Скелета не было — это штатный путь на свежем тенанте.
        }

        var plan = OrgStructureDemoSchema.Build(org);
        await dataSetFacade.CreateSkeletonAsync(plan.Skeleton, userId, ct);

        // Sequential on purpose: later tables reference rows inserted by earlier ones.
        foreach (var insert in plan.Inserts)
        {
            await tableManagementService.InsertRowsAsync(
                insert.DataSetId, insert.Rows, DataSetType.OrgStructure, ct);
        }

        // The assignment count is the number of appointment rows. Distribution rows can be fewer
        // after de-duplication.
        logger.LogInformation(
            "OrgStructureDemoSeeder: ОШС засеяна — {Units} оргединиц, {Positions} должностей, {Employees} сотрудников, {Assignments} назначений.",
            org.OrgUnits.Count, org.Positions.Count, org.Employees.Count, org.Assignments.Count);
    }
}
