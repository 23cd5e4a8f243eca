/*
 * Coordinates persistence over one PSDatabaseContext. Repositories are built lazily and all share
 * that context, so CommitAsync saves their tracked changes together. Projection events are
 * serialised, given per-aggregate sequence numbers and held in an in-memory list. They are added
 * to the context's ProjectionOutbox set only at commit, so they land in the same SaveChanges as
 * the state change. An optional explicit transaction wraps this: BeginTransactionAsync opens it
 * once, CommitTransactionAsync saves then commits, and RollbackTransactionAsync undoes it and
 * discards queued messages. Raw PostgreSQL statements lock a branch row and purge a branch's
 * pending projections inside that transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Interfaces.DataSets;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Infrastructure.Repositories
{
    public class UnitOfWork : Application.Interfaces.IUnitOfWork, IDisposable
    {
        /// <summary>
        /// Each repository is created on first access with ??= and then cached, so later reads
        /// return the same instance. Every repository is bound to _context, which is what lets one
        /// CommitAsync save changes made through any of them.
        /// </summary>
        public IRepository<AccessRule> AccessRules => _accessRules ??= new Repository<AccessRule>(_context);
        public IRepository<AccessRulePermission> ModelAccess => _modelAccess ??= new Repository<AccessRulePermission>(_context);
        public IRepository<AccessRuleResource> ResourceAccess => _resourceAccess ??= new Repository<AccessRuleResource>(_context);
       

        /// <summary>
        /// Backing fields for the lazy properties; each stays null until its property is first
        /// read.
        /// </summary>
        private Repository<AccessRule> _accessRules;
        private Repository<AccessRulePermission> _modelAccess;
        private Repository<AccessRuleResource> _resourceAccess;

        private readonly PSDatabaseContext _context;
        /// <summary>
        /// Null while no explicit transaction is open; set by BeginTransactionAsync and reset to
        /// null after commit or rollback so a new one can be started.
        /// </summary>
        private IDbContextTransaction? _transaction;
        /// <summary>
        /// Read from options once at construction and used to serialise event lists in
        /// AddProjectionMessage.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions;
        private readonly ILogger<UnitOfWork> _logger;

        private IRepository<DataSetField> _dataSetFieldRepository;
        private DataSetRelationshipRepository _dataSetRelationshipRepository;
        private IRepository<OrganizationalStructure> _orgStructure;
        private DataSetRepository _dataSetRepository;
        private IDataSetTagRepository _dataSetTags;
        private MapRepository _maps;
        private Repository<WelveLia.Domain.ProcessModeling.Entities.Map.Map> _mapEntities;
        private Repository<DynamicTable> _dynamicTables;
        private Repository<PropertyTemplate> _propertyTemplates;
        private Repository<BaseType> _baseTypes;
        private MatrixRepository _matrices;
        private Repository<ApprovalStage> _approvalStages;
        private ApprovalProcessRepository _approvalProcesses;
        private Repository<ApprovalStageRun> _approvalStageRuns;
        private Repository<ApprovalProcessHistory> _approvalProcessHistories;
        private Repository<ApprovalApproverRun> _approvalApproverRuns;
        private ApprovalTemplateRepository _approvalTemplateRepository;
        private IRepository<TaskRecorderProject> _taskRecorderProjects;
        private IRepository<TaskRecordSeries> _taskRecordSeries;

        /// <summary>
        /// Messages queued by AddProjectionMessage but not yet handed to the context; CommitAsync
        /// moves them into ProjectionOutbox and RollbackTransactionAsync discards them.
        /// </summary>
        private readonly List<ProjectionMessage> _pendingOutbox = new();

        public UnitOfWork(
            PSDatabaseContext context,
            IOptions<JsonSerializerOptions> options,
            ILogger<UnitOfWork> logger)
        {
            _context = context;
            _jsonOptions = options.Value;
            _logger = logger;
        }

        /// <summary>
        /// Persists aggregate changes, writing any queued <see cref="ProjectionMessage"/>
        /// rows in the SAME save — so a state change and its projection outbox row
        /// commit (or roll back) atomically.
        /// </summary>
        public async Task<int> CommitAsync(CancellationToken cancellationToken = default)
        {
            // Clearing after AddRange keeps a second CommitAsync from adding the same messages
            // again, since the rows are now tracked by the context.
            if (_pendingOutbox.Count > 0)
            {
                _context.ProjectionOutbox.AddRange(_pendingOutbox);
                _pendingOutbox.Clear();
            }

            // The returned count from SaveChangesAsync includes the outbox rows just added.
            return await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
        {
            // ??= makes the call a no-op when a transaction is already open, so a nested caller
            // joins the outer transaction instead of starting a second one.
            _transaction ??= await _context.Database.BeginTransactionAsync(cancellationToken);
        }

        public async Task CommitTransactionAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Saves pending changes first so they are written inside the open transaction;
                // with no transaction open this amounts to a plain CommitAsync.
                await CommitAsync(cancellationToken);
                if (_transaction is not null)
                {
                    await _transaction.CommitAsync(cancellationToken);
                }
            }
            catch
            {
                // Any failure from the save or the commit triggers a rollback, which also drops
                // queued outbox messages, and the original exception is rethrown.
                await RollbackTransactionAsync(cancellationToken);
                throw;
            }
            finally
            {
                // After a rollback the field is already null, so this disposes the transaction
                // only on the success path.
                if (_transaction is not null)
                {
                    await _transaction.DisposeAsync();
                    _transaction = null;
                }
            }
        }

        /// <summary>
        /// Idempotent, fault-tolerant rollback.
        /// </summary>
        public async Task RollbackTransactionAsync(CancellationToken cancellationToken = default)
        {
            // Safe to call with no transaction open or twice in a row: the null checks skip the
            // work, and rollback or dispose errors are logged as warnings instead of thrown.
            try
            {
                if (_transaction is not null)
                {
                    await _transaction.RollbackAsync(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Transaction rollback failed; the transaction was likely already completed or disposed.");
            }
            finally
            {
                if (_transaction is not null)
                {
                    try
                    {
                        await _transaction.DisposeAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "Transaction dispose failed after rollback.");
                    }
                    _transaction = null;
                }

                // Cleared even when no transaction exists, so messages queued for abandoned work
                // are not written by a later CommitAsync.
                _pendingOutbox.Clear();
            }
        }

        /// <summary>
        /// Disposing the context ends it for every cached repository, since all of them share it.
        /// </summary>
        public void Dispose() => _context.Dispose();

        /// <summary>
        /// Serialises domain events and queues a <see cref="ProjectionMessage"/> for
        /// the projector. The message is queued on this unit of work and written on
        /// <see cref="CommitAsync"/> in the SAME save as the state change. The
        /// <c>SequenceNumber</c> defines per-aggregate event ordering.
        /// </summary>
        public async Task AddProjectionMessage(
            Guid aggregateId,
            Guid branchId,
            IReadOnlyCollection<WelveLia.Domain.ProcessModeling.Events.DomainEvent> events,
            CancellationToken ct = default)
        {
            // An empty event list queues nothing and uses up no sequence number.
            if (events.Count == 0)
            {
                return;
            }

            // This aggregate's number line continues from any events queued earlier
            // in this same commit, otherwise from its own max already persisted.
            var pendingMax = _pendingOutbox
                .Where(m => m.AggregateId == aggregateId)
                .Select(m => m.SequenceNumber)
                .DefaultIfEmpty(0L)
                .Max();

            long seq;
            // Example: if this commit already queued numbers 4 and 5 for the aggregate, pendingMax
            // is 5 and the new message gets 6 without a database query. With none queued and a
            // persisted max of 3, the query yields 4. With no rows at all, the null maximum
            // becomes 0, so numbering starts at 1.
            if (pendingMax > 0)
            {
                seq = pendingMax + 1;
            }
            else
            {
                // The cast to long? makes MaxAsync return null instead of throwing when the
                // aggregate has no outbox rows.
                seq = (await _context.ProjectionOutbox
                          .Where(x => x.AggregateId == aggregateId)
                          .MaxAsync(x => (long?)x.SequenceNumber, ct)) ?? 0;
                seq += 1;
            }

            // The whole list becomes one JSON payload, so all events from this call share a single
            // message and a single sequence number.
            var eventsJson = JsonSerializer.Serialize(events, _jsonOptions);

            _pendingOutbox.Add(new ProjectionMessage
            {
                AggregateId = aggregateId,
                BranchId = branchId,
                EventsJson = eventsJson,
                OccurredAt = DateTimeOffset.UtcNow,
                SequenceNumber = seq,
            });
        }

        /// <summary>
        /// Serialises ALL writers for this branch for the rest of the current
        /// transaction by row-locking the branch. Operations on different
        /// branches lock different rows, so normal concurrency is unaffected.
        /// </summary>
        public async Task LockBranchAsync(Guid branchId, CancellationToken ct = default)
        {
            // FOR UPDATE holds the row lock until the surrounding transaction ends, so writers are
            // only serialised when this runs after BeginTransactionAsync. The {0} placeholder is
            // sent as a parameter, not spliced into the SQL.
            await _context.Database.ExecuteSqlRawAsync(
                "SELECT 1 FROM \"EventStore\".\"Branches\" WHERE \"Id\" = {0} FOR UPDATE",
                new object[] { branchId }, ct);
        }

        /// <summary>
        /// Deletes the branch's outbox rows AND any hot change-stream rows for it.
        /// Within the caller's transaction the removal is atomic with the rest of
        /// its work.
        /// </summary>
        public async Task DeletePendingProjectionsForBranchAsync(Guid branchId, CancellationToken ct = default)
        {
            // Removes outbox rows already persisted for the branch; messages still waiting in
            // _pendingOutbox are not touched by this statement.
            await _context.Database.ExecuteSqlRawAsync(
                "DELETE FROM \"EventStore\".\"ProjectionOutbox\" WHERE \"BranchId\" = {0}",
                new object[] { branchId }, ct);

            // to_regclass returns NULL when the table is absent, so databases
            // without it are skipped.
            var exists = await _context.Database.SqlQueryRaw<HotEventsTablePresence>(
                "SELECT (to_regclass('\"EventStore\".\"HotEvents\"') IS NOT NULL) AS \"Present\"").FirstAsync(ct);

            if (exists.Present)
            {
                await _context.Database.ExecuteSqlRawAsync(
                    "DELETE FROM \"EventStore\".\"HotEvents\" WHERE branch_id = {0}",
                    new object[] { branchId }, ct);
            }
        }

        /// <summary>
        /// Row presence probe for <see cref="DeletePendingProjectionsForBranchAsync"/>'s
        /// HotEvents guard.
        /// </summary>
        private record HotEventsTablePresence(bool Present);

        /// <summary>
        /// Specialised repositories are exposed through their interfaces but cached in
        /// concrete-typed fields. These include DataSetRepository, MapRepository, MatrixRepository
        /// and ApprovalProcessRepository, and all follow the same lazy, shared-context pattern.
        /// </summary>
        public IDataSetRepository DataSets =>
            _dataSetRepository ??= new DataSetRepository(_context);

        public IRepository<DataSetField> DataSetFields => _dataSetFieldRepository ??= new Repository<DataSetField>(_context);

        public IRepository<OrganizationalStructure> OrgStructures => _orgStructure ??= new Repository<OrganizationalStructure>(_context);

        public IDataSetRelationshipRepository DataSetRelationships => _dataSetRelationshipRepository ??= new DataSetRelationshipRepository(_context);

        public WelveLia.Domain.ProcessModeling.Interfaces.DataSets.IDataSetTagRepository DataSetTags => _dataSetTags ??= new DataSetTagRepository(_context);


        /// <summary>
        /// Maps returns the specialised MapRepository, while MapEntities gives generic Repository
        /// access to the same Map entity type. Both use _context, so changes made through either
        /// are saved by the same CommitAsync.
        /// </summary>
        public Application.Interfaces.ProcessModeling.Map.IMapRepository Maps => _maps ??= new MapRepository(_context);

        public IRepository<WelveLia.Domain.ProcessModeling.Entities.Map.Map> MapEntities => _mapEntities ??= new Repository<WelveLia.Domain.ProcessModeling.Entities.Map.Map>(_context);
        public IRepository<DynamicTable> DynamicTables => _dynamicTables ??= new Repository<DynamicTable>(_context);

        
        public IRepository<PropertyTemplate> PropertyTemplates => _propertyTemplates ??= new Repository<PropertyTemplate>(_context);
        public IRepository<BaseType> BaseTypes => _baseTypes ??= new Repository<BaseType>(_context);

        public WelveLia.Domain.ProcessModeling.Interfaces.Matrix.IMatrixRepository Matrices => _matrices ??= new MatrixRepository(_context);
        public IRepository<ApprovalStage> ApprovalStages => _approvalStages ??= new Repository<ApprovalStage>(_context);

        public Application.Interfaces.ProcessModeling.Approval.IApprovalProcessRepository ApprovalProcesses => _approvalProcesses ??= new ApprovalProcessRepository(_context);

        public IRepository<ApprovalStageRun> ApprovalStageRuns => _approvalStageRuns ??= new Repository<ApprovalStageRun>(_context);

        public IRepository<ApprovalProcessHistory> ApprovalProcessHistories => _approvalProcessHistories ??= new Repository<ApprovalProcessHistory>(_context);

        public IRepository<ApprovalApproverRun> ApprovalApproverRuns => _approvalApproverRuns ??= new Repository<ApprovalApproverRun>(_context);

        public WelveLia.Domain.Interfaces.IApprovalTemplateRepository ApprovalTemplates => _approvalTemplateRepository ??= new ApprovalTemplateRepository(_context);
        public IRepository<TaskRecorderProject> TaskRecorderProjects => _taskRecorderProjects ??= new Repository<TaskRecorderProject>(_context);
        public IRepository<TaskRecordSeries> TaskRecordSeries => _taskRecordSeries ??= new Repository<TaskRecordSeries>(_context);
    }
}
