/*
 * Manages the single organizational structure and its datasets through the unit of work: creating
 * it, switching business roles on or off, loading it with different related data, listing its
 * dataset relationships, and deleting it along with its tables. Each read uses
 * OrgStructureQuerySpec with no id filter, so the methods rely on at most one structure existing,
 * which CreateOrgStructureAsync enforces. Create and delete only register changes in the unit of
 * work and leave committing to the caller. SetBusinessRolesEnabledAsync commits on its own and
 * then writes a security audit entry.
 */
using Mapster;
using MapsterMapper;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Repositories.Specifications.DatasetRelationship;
using WelveLia.Infrastructure.Repositories.Specifications.DataSet;
using WelveLia.Infrastructure.Repositories.Specifications.OrgStructure;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;

namespace WelveLia.Services.OrgStructure;

/// <summary>
/// Класс реализует методы для работы с ОШС
/// </summary>
public class OrgStructureService :
    IOrgStructureService
{
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<OrgStructureService> _logger;
    private readonly IMapper _mapper;
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Used only during deletion, to drop the table behind each dataset and the property table.
    /// </summary>
    private readonly ITableManagementService _tableManagementService;
    private readonly ISecurityAuditService _securityAuditService;

    /// <inheritdoc />
    public OrgStructureService(
        IStringLocalizer<SharedResource> localizer,
        ILogger<OrgStructureService> logger,
        IMapper mapper,
        IUnitOfWork unitOfWork,
        ITableManagementService tableManagementService,
        ISecurityAuditService securityAuditService)
    {
        _localizer = localizer;
        _logger = logger;
        _mapper = mapper;
        _unitOfWork = unitOfWork;
        _tableManagementService = tableManagementService;
        _securityAuditService = securityAuditService;
    }

    /// <inheritdoc/>
    public async Task CreateOrgStructureAsync(
        Guid id,
        OrgStructureTemplate template,
        bool isBusinessRolesEnabled,
        CancellationToken cToken)
    {
        // An empty id is rejected as if it were missing, before any database query runs.
        if (id == Guid.Empty)
        {
            throw new ArgumentNullException(nameof(id));
        }

        // Any stored structure with a non-empty id counts, so a second call fails even when it
        // passes a different id.
        bool alreadyExists = await _unitOfWork.OrgStructures
            .AnyAsync(os => os.Id != Guid.Empty, cToken);

        if (alreadyExists)
        {
            string errorMessage = _localizer["OnlyOneOrgStructureAllowed"];
            _logger.LogError("Ошибка при добавлении OrganizationalStructure: {ErrorMessage}", errorMessage);
            throw new InvalidOperationException(errorMessage);
        }

        // The structure starts with an empty dataset collection, and callers fill it later.
        OrganizationalStructure organizationalStructure = new()
        {
            Id = id,
            DataSets = [],
            OrgStructureTemplate = template,
            IsBusinessRolesEnabled = isBusinessRolesEnabled
        };

        // The entity is only tracked here, and it is not saved until the caller commits the unit
        // of work.
        await _unitOfWork.OrgStructures.AddAsync(organizationalStructure, cToken);
        _logger.LogInformation("OrgStructure с ID: {OrgStructureId} успешно добавлен в UnitOfWork.", id);
    }

    /// <inheritdoc/>
    public async Task SetBusinessRolesEnabledAsync(bool isEnabled, CancellationToken token)
    {
        // The unfiltered spec loads the one stored structure, and a missing structure becomes a
        // NotFoundException instead of a null.
        var orgStructure = await _unitOfWork.OrgStructures
            .GetBySpecAsync(new OrgStructureQuerySpec(), token)
            ?? throw new NotFoundException(_localizer["OrgStructureNotFound"]);

        orgStructure.IsBusinessRolesEnabled = isEnabled;
        // The commit happens before the audit entry is written, so a failed save throws and
        // records no success entry.
        await _unitOfWork.CommitAsync(token);

        _logger.LogInformation(
            "IsBusinessRolesEnabled установлен в {Value} для ОШС {Id}",
            isEnabled, orgStructure.Id);

        await _securityAuditService.LogInfo(
            new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Update,
                ActionResult = AuditOperationResult.Success,
                Resource = "OrganizationalStructure",
                ResourceId = orgStructure.Id.ToString(),
                Message = isEnabled
                    ? _localizer["Бизнес-роли включены"]
                    : _localizer["Бизнес-роли отключены"],
            }, token);
    }

    /// <inheritdoc/>
    public async Task<OrganizationalStructure?> GetOrgStructureWithParentAndChildAndFieldsAsync(
        CancellationToken token)
    {
        _logger.LogInformation("Получение ОШС.", []);
        // Parent, child and field data are all included, and the result is null when no structure
        // exists, so callers must handle null.
        var spec = new OrgStructureQuerySpec()
            .WithChild()
            .WithParent()
            .WithFields();

        var result = await _unitOfWork.OrgStructures.GetBySpecAsync(spec, token);

        _logger.LogInformation("Получено ОШС c id {DataSetId}", result?.Id);


        return result;
    }

    /// <inheritdoc/>
    public async Task<DataSet> GetOrgStructureDatasetById(Guid dataSetId, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Получение dataSet с id {DataSetId}.", dataSetId);
        // The filter matches any dataset with this id, not only datasets that belong to the org
        // structure.
        var spec = new DataSetQuerySpec()
            .WithWhere(v => v.Id == dataSetId)
            .WithChildDataSetFields();

        var dataSet = await _unitOfWork.DataSets.GetBySpecAsync(spec, cancellationToken);
        // Unlike the structure getters, a missing dataset is thrown as NotFoundException, and the
        // id is passed into the localized message.
        if(dataSet == null)
        {
            throw new NotFoundException(_localizer["DataSetNotFound", dataSetId]);
        }
        _logger.LogInformation("Получено dataSet с id {DataSetId}.", dataSetId);

        return dataSet;
    }



    /// <inheritdoc/>
    public async Task<OrganizationalStructure?> GetOrgStructureWithDataSetAsync(CancellationToken token)
    {
        _logger.LogInformation("Получение ОШС.", []);

        // Datasets and fields are loaded without parent or child links, and null is returned when
        // there is no structure.
        var spec = new OrgStructureQuerySpec()
            .WithDataSet()
            .WithFields();

        var result = await _unitOfWork.OrgStructures.GetBySpecAsync(spec, token);

        _logger.LogInformation("Получено ОШС c id {DataSetId}", result?.Id);

        return result;
    }

    /// <inheritdoc/>
    public async Task<List<RelationshipStructureDto>> GetOrgStructureRelationsAsync(CancellationToken token)
    {
        _logger.LogInformation("Получение ОШС.", []);

        var spec = new OrgStructureQuerySpec()
            .WithDataSet();
        var orgStructure = await _unitOfWork.OrgStructures.GetBySpecAsync(spec, token)
            ?? throw new NotFoundException(_localizer["OrgStructureNotFound"]);
        // Only relationships whose parent is one of the structure's own datasets are selected. If
        // the structure has two datasets, A and B, a relationship from A to some other dataset is
        // returned, but one whose parent is outside {A, B} is not.
        var parentDatasetIds = orgStructure.DataSets.Select(ds => ds.Id).ToList();

        var relationSpec = new DatasetRelationshipQuerySpec()
            .WithWhere(x =>  parentDatasetIds.Contains(x.ParentDataSetId))
            .WithParentFields()
            .WithChildFields()
            .WithRelationDatasetParentFields()
            .WithCRelationDatasetChildFields();

        var relationships = await _unitOfWork.DataSetRelationships.ListBySpecAsync(relationSpec, token);
       // Each relationship becomes one DTO with its four field lists mapped to DataSetFieldDto.
       // The dataset type is always OrgStructure, and RelationDatasetId is passed with the
       // null-forgiving operator.
       return relationships.Select(x =>
            new RelationshipStructureDto(
                x.Id,
                x.RelationDatasetId!,
                _mapper.Map<List<DataSetFieldDto>>(x.RelationDatasetParentFields),
                _mapper.Map<List<DataSetFieldDto>>(x.RelationDatasetChildFields),
                x.ParentDataSetId,
                 _mapper.Map<List<DataSetFieldDto>>(x.ParentFields),
                x.ChildDataSetId,
                _mapper.Map<List<DataSetFieldDto>>(x.ChildFields),
                x.RelationshipType,
                DataSetType.OrgStructure)
        ).ToList();
    }

    /// <inheritdoc/>
    public async Task DeleteOrgStructureAsync(CancellationToken token)
    {
        _logger.LogInformation("Получение ОШС.", []);
        // Datasets are included so that each one can be removed and have its table dropped below.
        var spec = new OrgStructureQuerySpec()
            .WithDataSet();

        var organizationalStructure = await _unitOfWork.OrgStructures.GetBySpecAsync(spec, token);
        if (organizationalStructure == null)
        {
            throw new NotFoundException(_localizer["OrgStructureNotFound"]);
        }

        // Removing the structure only marks it for deletion, and the DataSets collection loaded
        // with it is still iterated afterwards.
        _unitOfWork.OrgStructures.Remove(organizationalStructure);
        _logger.LogInformation("ОШС c id {DataSetId} успешно добавлен на удаление в UnitOfWork.", organizationalStructure?.Id);

        // For each dataset, the table-management call is awaited first, and then the entity is
        // marked for removal. An exception here stops the loop, which leaves the later datasets
        // untouched.
        foreach (var dataset in organizationalStructure.DataSets)
        {
            await _tableManagementService.DeleteTableAsync(dataset.Id, DataSetType.OrgStructure, token);
            _unitOfWork.DataSets.Remove(dataset);
            _logger.LogInformation("DataSet с ID: {DataSetId} успешно добавлен на удаление в UnitOfWork.", dataset.Id);
        }

        // The property table is deleted once for the whole structure, after all dataset tables. No
        // commit happens in this method.
        await _tableManagementService.DeletePropertyTableAsync(token);
    }
}
