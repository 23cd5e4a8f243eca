/*
 * Bundles repositories for maps, tables, templates, approvals, data sets, org structures, task
 * recorder and access rules behind one disposable object. It saves through CommitAsync and has
 * separate calls to begin, commit or roll back an explicit transaction. It also records
 * domain-event projection messages per map branch, locks branches and clears pending branch
 * projections.
 */
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Application.Interfaces.ProcessModeling.Map;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Domain.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces.DataSets;
using WelveLia.Domain.ProcessModeling.Interfaces.Matrix;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Application.Interfaces;

public interface IUnitOfWork : IDisposable
{
    /// <summary>
    /// The transaction calls are members separate from CommitAsync, so the caller decides whether a
    /// commit runs inside an explicit transaction.
    /// </summary>
    Task<int> CommitAsync(CancellationToken cancellationToken = default);
    Task BeginTransactionAsync(CancellationToken cancellationToken = default);
    Task CommitTransactionAsync(CancellationToken cancellationToken = default);
    Task RollbackTransactionAsync(CancellationToken cancellationToken = default);

    // Repositories
    IMapRepository Maps { get; }
    /// <summary>
    /// Map can be reached both through the specialised Maps repository and through this generic
    /// one.
    /// </summary>
    IRepository<Map> MapEntities { get; }
    IRepository<DynamicTable> DynamicTables { get; }
    
    IRepository<PropertyTemplate> PropertyTemplates { get; }

    // Approval Templates
    IApprovalTemplateRepository ApprovalTemplates { get; }
    /// <summary>
    /// Stages, process history, stage runs and approver runs use generic repositories, while
    /// templates and processes get specialised ones.
    /// </summary>
    IRepository<ApprovalStage> ApprovalStages { get; }

    // Approval Process & History
    IApprovalProcessRepository ApprovalProcesses { get; }
    IRepository<ApprovalProcessHistory> ApprovalProcessHistories { get; }
    IRepository<ApprovalStageRun> ApprovalStageRuns { get; }
    IRepository<ApprovalApproverRun> ApprovalApproverRuns { get; }
  
    /// <summary>
    /// Base Types(PropertyBaseType/RelationshipBaseType)
    /// </summary>
    IRepository<BaseType> BaseTypes { get; }
    /// <summary>
    /// Matrices, data sets, relationships and tags get specialised repositories, while fields and
    /// org structures use the generic one.
    /// </summary>
    IMatrixRepository Matrices { get; }
    IDataSetRepository DataSets { get; }
    IRepository<DataSetField> DataSetFields { get; }
    IDataSetRelationshipRepository DataSetRelationships { get; }
    IRepository<OrganizationalStructure> OrgStructures { get; }
    IDataSetTagRepository DataSetTags { get; }
    IRepository<TaskRecorderProject> TaskRecorderProjects { get; }
    IRepository<TaskRecordSeries> TaskRecordSeries { get; }
    IRepository<AccessRule> AccessRules { get; }
    /// <summary>
    /// These names differ from their entity types: ModelAccess holds AccessRulePermission and
    /// ResourceAccess holds AccessRuleResource.
    /// </summary>
    IRepository<AccessRulePermission> ModelAccess { get; }
    IRepository<AccessRuleResource> ResourceAccess { get; }


    /// <summary>
    /// Records a projection message for an aggregate id and a branch id, carrying the given
    /// collection of domain events.
    /// </summary>
    Task AddProjectionMessage(
        Guid aggregateId,
        Guid branchId,
        IReadOnlyCollection<DomainEvent> events,
        CancellationToken ct = default);

    Task LockBranchAsync(Guid branchId, CancellationToken ct = default);

    /// <summary>
    /// Deletes any pending projection outbox messages for the given branch.
    /// Called before re-enqueueing a single branch projection to prevent duplicate or stale messages.
    /// </summary>
    Task DeletePendingProjectionsForBranchAsync(Guid branchId, CancellationToken ct = default);
}
