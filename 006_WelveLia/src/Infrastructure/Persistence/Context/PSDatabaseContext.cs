/*
 * Defines the Entity Framework Core context for the application's PostgreSQL database. It exposes
 * one DbSet per stored entity type, covering access rules, approvals, licensing, task recording,
 * data sets and event-sourcing projections, and adds its own model rules on top of those of
 * BaseDbContext. The synchronous and asynchronous save paths both run ApplyConcurrencyVersions
 * over the change tracker before handing over to the base save, so the base save sees its result.
 * OnModelCreating runs the base configuration first, then sets the default schema and the ltree
 * extension. It then adds two relationships, a metadata annotation, JSON-owned types, a separate
 * configuration class and string conversions.
 */
using Mapster;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Domain.Core.ExternalLinks;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.Core.Notifications;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.Core.Settings.Entity;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Entities.Migration;
using WelveLia.Domain.ProcessModeling.Entities.OrgStruct;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.Share;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Domain.ProcessModeling.Entities.RegulationTemplates;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.BusinessProcesses.Entities.Share;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.Allocation;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.TaskRecorder.Entities.Calendar;
using WelveLia.Infrastructure.Persistence.Configuration;
using static WelveLia.Infrastructure.Persistence.Configuration.BusinessKit;
using WelveLia.Infrastructure.Identity;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;
using WelveLia.Shared.DTOs.ProcessModeling.Properties;

namespace WelveLia.Infrastructure.Persistence.Context;

/// <summary>
/// The model is built from these DbSet properties, the entity types reachable from them and the
/// rules in OnModelCreating. EF Core assigns each DbSet property that has a setter when the context
/// is created, so the null! initializers only quiet nullable warnings. Sets without one, such as
/// AccessRules or BaseTypes, are filled the same way.
/// </summary>
public class PSDatabaseContext : BaseDbContext
{
    /// <summary>
    /// Each set gets its own table, and by EF Core's default naming that table takes the property's
    /// name unless a configuration says otherwise. Renaming a property here can therefore rename a
    /// table and needs a matching migration.
    /// </summary>
    public DbSet<AccessRule> AccessRules { get; set; }
    public DbSet<AccessRulePermission> AccessRulePermissions { get; set; }
    public DbSet<AccessRuleResource> AccessRuleResources { get; set; }

    public DbSet<AllocationEntry> AllocationEntries { get; set; }
    public DbSet<AllocationSettings> AllocationSettings { get; set; }
    public DbSet<ApprovalTemplate> ApprovalTemplates { get; set; }
    public DbSet<ApprovalStage> ApprovalStages { get; set; }
    public DbSet<ApprovalStageApprover> ApprovalStageApprovers { get; set; }
    public DbSet<ApprovalStageDeputy> ApprovalStageDeputies { get; set; }

    /// <summary>
    /// The run-time approval sets (processes, their history, stage runs and approver runs) sit
    /// beside the template sets above. They are separate entity types, so a row here and a template
    /// row are linked only through the entities' own mapping.
    /// </summary>
    public DbSet<ApprovalProcess> ApprovalProcesses { get; set; }
    public DbSet<ApprovalProcessHistory> ApprovalProcessHistories { get; set; }
    public DbSet<ApprovalStageRun> ApprovalStageRuns { get; set; }
    public DbSet<ApprovalApproverRun> ApprovalApproverRuns { get; set; }

    /// <summary>
    /// Takes options typed to this context, so the dependency-injection registration for
    /// PSDatabaseContext is what supplies them, and forwards them unchanged to BaseDbContext.
    /// </summary>
    public PSDatabaseContext(DbContextOptions<PSDatabaseContext> options) : base(options)
    {
    }

    /// <summary>
    /// EF Core's parameterless SaveChanges() calls this overload with true, so every synchronous
    /// save passes through here. ApplyConcurrencyVersions must run first because the base save
    /// writes only what the change tracker holds when it starts.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        ChangeTracker.ApplyConcurrencyVersions();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    /// <summary>
    /// SaveChangesAsync(CancellationToken) reaches this overload with true. The version step runs
    /// synchronously before the base task is created, so it finishes before any database work
    /// starts. Both overrides must keep this same order.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        ChangeTracker.ApplyConcurrencyVersions();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    public virtual DbSet<Group> Groups { get; set; } = null!;
    public virtual DbSet<DynamicTable> DynamicTables { get; set; } = null!;
    public virtual DbSet<DynamicField> DynamicFields { get; set; } = null!;
    public virtual DbSet<DynamicCell> DynamicCells { get; set; } = null!;
    public virtual DbSet<DynamicTableTag> DynamicTableTags { get; set; } = null!;
    public virtual DbSet<ModelRelationship> ModelRelationships { get; set; } = null!;
    public virtual DbSet<BaseType> BaseTypes { get; set; }
    /// <summary>
    /// The entity type PropertyType is exposed under the property name Types, and BaseTypes has no
    /// initializer. Both are still populated by EF Core when the context is constructed.
    /// </summary>
    public virtual DbSet<PropertyType> Types { get; set; } = null!;
    public virtual DbSet<Notation> Notations { get; set; } = null!;
    public virtual DbSet<NotationElement> NotationElements { get; set; } = null!;
    /// <summary>
    /// Virtual sets can be overridden by a subclass or a mocking library. Non-virtual ones such as
    /// NotationConnectors and NotationConnectorStyles cannot.
    /// </summary>
    public DbSet<NotationConnector> NotationConnectors { get; set; } = null!;
    public DbSet<NotationConnectorStyle> NotationConnectorStyles { get; set; } = null!;
    public virtual DbSet<Map> Maps { get; set; } = null!;

    /// <summary>
    /// Marked obsolete, so code that uses the property gets a warning, yet the set stays part of
    /// the model and its table stays mapped. Deleting the property alone keeps the entity in the
    /// model if another entity type still reaches it through a navigation.
    /// </summary>
    [System.Obsolete]
    public DbSet<UserFavoriteMap> UserFavoriteMaps { get; set; } = null!;

    public virtual DbSet<MigrationRun> MigrationRuns { get; set; } = null!;
    public virtual DbSet<NodeTemplate> NodeTemplates { get; set; } = null!;
    public virtual DbSet<NodeFormTemplate> NodeFormTemplates { get; set; } = null!;
    public virtual DbSet<PropertyTemplate> PropertyTemplates { get; set; } = null!;
    public DbSet<PropertyTemplateGroup> PropertyTemplateGroups { get; set; } = null!;
    public virtual DbSet<LevelSetting> LevelSettings { get; set; } = null!;
    public virtual DbSet<CanvasPropertyDisplaySetting> CanvasPropertyDisplaySettings { get; set; } = null!;
    public virtual DbSet<CanvasPropertyDisplayItem> CanvasPropertyDisplayItems { get; set; } = null!;
    public virtual DbSet<CredentialInfo> CredentialInfos { get; set; } = null!;
    public virtual DbSet<PSLicenseConfig> PSLicenseConfigs { get; set; } = null!;
    public virtual DbSet<UserLicense> UserLicenses { get; set; } = null!;
    public virtual DbSet<MonitorLicense> MonitorLicenses { get; set; } = null!;
    public virtual DbSet<MonitorLicenseHistory> MonitorLicenseHistoryRecords { get; set; } = null!;
    public virtual DbSet<ProcessMiningLicense> ProcessMiningLicenses { get; set; } = null!;
    public virtual DbSet<UserLicenseRelationship> UserLicenseRelationships { get; set; } = null!;
    public virtual DbSet<UserToken> UserTokens { get; set; } = null!;
    public virtual DbSet<UserSession> UserSessions { get; set; } = null!;
    public virtual DbSet<Setting> Settings { get; set; } = null!;
    /// <summary>
    /// Qualified by namespace so that the name resolves to the notifications entity rather than to
    /// any other Notification among the many imported namespaces.
    /// </summary>
    public virtual DbSet<Domain.Core.Notifications.Notification> Notifications { get; set; } = null!;
    public virtual DbSet<ExternalLink> ExternalLinks { get; set; } = null!;
    public DbSet<FteProcessEstimate> FteProcessesEstimate { get; set; } = null!;
    public virtual DbSet<Allocation> Allocations { get; set; }
    public virtual DbSet<AppVersion> AppVersions { get; set; }
    public virtual DbSet<UsersAuditLog> UsersAuditLogs { get; set; }
    public virtual DbSet<UserLicenseActivationHistory> UserLicenseActivationHistoryRecords { get; set; } = null!;

    public virtual DbSet<Chat> Chats { get; set; } = null!;

    public virtual DbSet<MapComment> MapComments { get; set; } = null!;

    public virtual DbSet<ChatAiDialog> ChatAis { get; set; } = null!;
    public virtual DbSet<ChatAiMessage> ChatAiMessages { get; set; } = null!;
    public virtual DbSet<AiSession> AiSessions { get; set; } = null!;
    public virtual DbSet<AiSessionMessage> AiSessionMessages { get; set; } = null!;
    public virtual DbSet<RegulationTemplate> RegulationTemplates { get; set; } = null!;

    public virtual DbSet<UserConnector> UserConnectors { get; set; }
    public virtual DbSet<UserConnectorLoadScheduler> UserConnectorLoadSchedulers { get; set; }
    public virtual DbSet<LdapUserConnectorSetting> LdapUserConnectorSettings { get; set; }
    public virtual DbSet<OpenIdUserConnectorSetting> OpenIdUserConnectorSettings { get; set; }
    public virtual DbSet<UserConnectorReference> UserConnectorReferences { get; set; }
    public virtual DbSet<DataSet> DataSets { get; set; } = null!;
    public virtual DbSet<OrganizationalStructure> OrganizationalStructures { get; set; } = null!;
    public virtual DbSet<ProcessSearchSettings> ProcessSearchSettings { get; set; } = null!;
    public virtual DbSet<OrgStructTemplate> OrgStructTemplates { get; set; } = null!;
    public virtual DbSet<StorageFile> StorageFiles { get; set; } = null!;
    public virtual DbSet<StorageFolder> StorageFolders { get; set; } = null!;
    public DbSet<LicenseAllocationRule> LicenseAllocationRules { get; set; } = null!;
    public DbSet<EntityShare> EntityShares { get; set; } = null!;
    public DbSet<MapShare> MapShares { get; set; } = null!;
    public DbSet<DataSetShare> DataSetShares { get; set; } = null!;
    public DbSet<PropertyTemplateShare> PropertyTemplateShares { get; set; } = null!;
    public DbSet<BusinessProcessShare> BusinessProcessShares { get; set; } = null!;

    public DbSet<TaskMiningHypothesis> TaskMiningHypotheses { get; set; } = null!;
    public virtual DbSet<DataSetField> DataSetFields { get; set; } = null!;
    public virtual DbSet<DataSetRelationship> DataSetRelationships { get; set; } = null!;
    public virtual DbSet<DataSetTag> DataSetTags { get; set; } = null!;
    public virtual DbSet<DataSetPropertyTemplate> DataSetPropertyTemplates { get; set; } = null!;
    public virtual DbSet<TaskRecorder> TaskRecorders { get; set; } = null!;
    public virtual DbSet<TaskRecordSeries> TaskRecordSeriesList { get; set; } = null!;
    public virtual DbSet<AutomationCandidate> AutomationCandidates { get; set; } = null!;
    public virtual DbSet<AutomationCandidateHiddenEvent> AutomationCandidateHiddenEvents { get; set; } = null!;
    public virtual DbSet<TaskRecorderProject> TaskRecorderProjects { get; set; } = null!;
    public virtual DbSet<TaskRecorderProjectLog> TaskRecorderProjectLogs { get; set; } = null!;
    public virtual DbSet<TaskRecorderProjectAction> TaskRecorderProjectActions { get; set; } = null!;
    public virtual DbSet<TaskRecorderProjectActionTemplate> TaskRecorderProjectActionsTemplates { get; set; } = null!;
    public virtual DbSet<TaskRecorderProjectLogEvent> TaskRecorderProjectLogEvents { get; set; } = null!;
    public virtual DbSet<TaskRecorderProjectLogNode> TaskRecorderProjectLogNodes { get; set; } = null!;
    /// <summary>
    /// Qualified by namespace in the same way. Its Type, Action and Status properties receive
    /// string conversions at the end of OnModelCreating.
    /// </summary>
    public DbSet<WelveLia.Domain.Common.Entities.BackgroundJob> BackgroundJobs { get; set; } = null!;
    public virtual DbSet<TaskRecordScreenshot> TaskRecordScreenshots { get; set; } = null!;
    /// <summary>
    /// The property name MatadataEvents also serves as the default table name, so respelling it
    /// changes the mapped table and needs a migration.
    /// </summary>
    public virtual DbSet<MetadataDimensional> MatadataEvents { get; set; } = null!;
    public virtual DbSet<WorkingProgram> WorkingPrograms { get; set; } = null!;
    public virtual DbSet<WorkingProgramDepartment> WorkingProgramDepartments { get; set; } = null!;
    public virtual DbSet<WorkingProgramGroup> WorkingProgramGroups { get; set; } = null!;
    public virtual DbSet<DetectedProcessName> DetectedProcessNames { get; set; } = null!;
    public virtual DbSet<ProcessNameDetectionState> ProcessNameDetectionStates { get; set; } = null!;
    public virtual DbSet<ClassifiedProgram> ClassifiedPrograms { get; set; } = null!;
    public virtual DbSet<UniversalRecorderLog> UniversalRecorderLogs { get; set; } = null!;
    public virtual DbSet<UniversalRecorderLogAction> UniversalRecorderLogActions { get; set; } = null!;
    public virtual DbSet<UniversalRecorderProcess> UniversalRecorderProcesses { get; set; } = null!;
    /// <summary>
    /// TaskRecorderHypotheses and TaskMiningHypotheses are two properties for the same entity type.
    /// Both read and write one entity set and one table, and a change tracked through one is
    /// visible through the other in the same context.
    /// </summary>
    public virtual DbSet<TaskMiningHypothesis> TaskRecorderHypotheses { get; set; } = null!;

    /// <summary>
    /// Obsolete in favour of RecordingRules below, but still mapped, so its table and existing rows
    /// stay readable and writable.
    /// </summary>
    [Obsolete("Use RecordingRules instead")]
    public virtual DbSet<DataCollectionRule> DataCollectionRules { get; set; } = null!;

    public virtual DbSet<UserTaskRecord> UserTaskRecords { get; set; } = null!;
    public virtual DbSet<UserEvent> UserEvents { get; set; } = null!;
    public DbSet<TaskRecorderProjectShare> TaskRecorderProjectShares { get; set; } = null!;
    public DbSet<TaskRecordSeriesShare> TaskRecordSeriesShares { get; set; } = null!;
    public DbSet<EntityAccessRequest> EntityAccessRequests { get; set; } = null!;
    public DbSet<MapAccessRequest> MapAccessRequests { get; set; } = null!;
    public DbSet<DataSetAccessRequest> DataSetAccessRequests { get; set; } = null!;
    public DbSet<PropertyTemplateAccessRequest> PropertyTemplateAccessRequests { get; set; } = null!;
    public DbSet<TaskRecorderProjectAccessRequest> TaskRecorderProjectAccessRequests { get; set; } = null!;
    public DbSet<TaskRecordSeriesAccessRequest> TaskRecordSeriesAccessRequests { get; set; } = null!;
    /// <summary>
    /// Also obsolete and still mapped. As with the other obsolete sets, the attribute only raises a
    /// warning and does not stop queries or saves.
    /// </summary>
    [Obsolete("Данные этой хранятся в dwh Clickhouse, эта таблица будет удалена в следующей версии")]
    public virtual DbSet<ActivityDimensional> ActivityEvents { get; set; } = null!;

    public virtual DbSet<RecordingRule> RecordingRules { get; set; } = null!;
    public virtual DbSet<RecordingRuleProhibition> RecordingRuleProhibitions { get; set; } = null!;
    public virtual DbSet<RecordingProhibitionException> RecordingRuleProhibitionExceptions { get; set; } = null!;
    public virtual DbSet<DataSetObjectSource> DataSetObjectSources { get; set; } = null!;
    public virtual DbSet<DataSetObjectSourceNotationElement> DataSetObjectSourceNotationElements { get; set; } = null!;
    public virtual DbSet<DataSetObjectSourcePropertyMapping> DataSetObjectSourcePropertyMappings { get; set; } = null!;
    public DbSet<PersonalAccessToken> PersonalAccessTokens { get; set; } = null!;

    // Event Sourcing
    public DbSet<EventEntity> Events { get; set; } = null!;
    public DbSet<SnapshotEntity> Snapshots { get; set; } = null!;
    public DbSet<BranchInfoEntity> Branches { get; set; } = null!;
    public DbSet<PublishedVersionEntity> PublishedVersions { get; set; } = null!;
    /// <summary>
    /// All these sets share one context. Events, snapshots and ProjectionOutbox messages added
    /// before a single SaveChanges call are committed in the one transaction EF Core opens for that
    /// save, unless the caller manages a transaction of its own.
    /// </summary>
    public DbSet<ProjectionMessage> ProjectionOutbox { get; set; } = null!;
    public DbSet<MapProjection> MapProjections { get; set; } = null!;
    public DbSet<MapLinkEdge> MapLinkEdges { get; set; } = null!;
    public DbSet<ProductLinkEdge> ProductLinkEdges { get; set; } = null!;
    public DbSet<MapReferenceEdge> MapReferenceEdges { get; set; } = null!;
    public DbSet<ProductHierarchy> ProductHierarchies { get; set; } = null!;
    public DbSet<AnalyticHierarchy> AnalyticHierarchies { get; set; } = null!;
    public DbSet<MapLevelRelation> MapLevelRelations { get; set; } = null!;
    public DbSet<MapRelationErrorLog> MapRelationErrorLogs { get; set; } = null!;
    public DbSet<ReferenceData> ReferenceData { get; set; } = null!;
    public DbSet<StoredConfiguration> Configurations { get; set; } = null!;
    public DbSet<AdminConfiguration> AdminConfigurations { get; set; } = null!;
    public DbSet<ActivePointer> ActivePointers { get; set; } = null!;
    public DbSet<PropertyCascadeEdge> PropertyCascadeEdges { get; set; } = null!;
    public DbSet<AnalyticEffectivePropertyValue> AnalyticEffectivePropertyValues { get; set; } = null!;
    public DbSet<ProductPropertyValue> ProductPropertyValues { get; set; } = null!;
    public DbSet<PropertyTemplateSnapshot> PropertyTemplateSnapshots { get; set; } = null!;
    public DbSet<ProductObjectInstanceSnapshot> ProductObjectInstanceSnapshots { get; set; } = null!;

    // Matrix
    public virtual DbSet<Matrix> Matrices { get; set; } = null!;
    public virtual DbSet<MatrixAdditionalProperty> MatrixAdditionalProperties { get; set; } = null!;
    
    public DbSet<MonitoringAlert> MonitoringAlerts { get; set; } = null!;
    public DbSet<MonitoringAlertInfo> MonitoringAlertInfos { get; set; } = null!;
    
    // Calendar
    public DbSet<TaskRecorderAbsence> TaskRecorderAbsences { get; set; } = null!;
    public DbSet<TaskRecorderSchedule> TaskRecorderSchedules { get; set; } = null!;

    /// <summary>
    /// EF Core builds the model once per context type and caches it. Changes here take effect only
    /// in a new process, and for the database only after a matching migration.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base configuration runs first because later configuration of the same entity
        // overrides earlier settings, so the rules below win over those of BaseDbContext. The
        // default schema set next applies to every table without an explicit schema, including
        // tables configured in the base class.
        base.OnModelCreating(modelBuilder);

        // Конфигурация схемы
        modelBuilder.HasDefaultSchema(SchemaNames.BusinessKit);
        // The hierarchy paths are ltree columns (AddLTreeModel installs the extension).
        modelBuilder.HasPostgresExtension("ltree");
        
        // The reference points to its user by matching UserId against the user's Id, and
        // HasPrincipalKey names that Id explicitly. WithMany() has no argument, so the user type
        // gets no collection of references back.
        modelBuilder.Entity<UserConnectorReference>()
            .HasOne(connectorRef => connectorRef.User)
            .WithMany()
            .HasForeignKey(connectorRef => connectorRef.UserId)
            .HasPrincipalKey(user => user.Id);

        // A universal log's recorders are linked many-to-many (join table
        // TaskRecorderUniversalRecorderLog): a recorder's gray records make a log each.
        modelBuilder.Entity<UniversalRecorderLog>()
            .HasMany(x => x.Recorders)
            .WithMany();

        // Adds an annotation named AuditableIdKeyAttribute to the UserId property of the Identity
        // user-claim entity. EF Core keeps it in the model metadata, where code that walks the
        // model can look it up by that exact name, so the string must not change.
        modelBuilder.Entity<IdentityUserClaim<string>>(b =>
        {
            b.Property(e => e.UserId)
                .Metadata.AddAnnotation("AuditableIdKeyAttribute", true);
        });
        
        // Each owned type configured with ToJson is stored as a single JSON column on the
        // snapshot's table instead of as separate columns or tables.
        modelBuilder.Entity<PropertyTemplateSnapshot>(entity =>
        {
            entity.OwnsOne(p => p.OrgStructureTemplate, builder =>
            {
                builder.ToJson();
            });

            // Everything nested under DataSetPropertyTemplate is written into the same JSON
            // document, because owned types below a ToJson owner become part of its JSON. That
            // covers its DataSet, that DataSet's Fields and AdditionalField, and none of them gets
            // its own table.
            entity.OwnsOne(p => p.DataSetPropertyTemplate, builder =>
            {
                builder.ToJson();
                builder.OwnsOne(d => d.DataSet, dsBuilder =>
                {
                    // OwnsMany stores Fields as a JSON array inside the DataSet object. Its items
                    // exist only as array elements, not as rows that can be queried through a set
                    // of their own.
                    dsBuilder.OwnsMany(ds => ds.Fields);
                });
                builder.OwnsOne(d => d.AdditionalField);
            });
        });
        
        // The RegulationTemplate mapping lives in its own configuration class. Because it is
        // applied after the lines above, any setting it makes for an entity already configured
        // here replaces the earlier one.
        modelBuilder.ApplyConfiguration(new RegulationTemplateConfig());

        // The job SQL compares type and action with text values.
        modelBuilder.Entity<WelveLia.Domain.Common.Entities.BackgroundJob>(b =>
        {
            // HasConversion<string>() writes each value's string form and parses it back on read.
            // Renaming a value therefore changes what new rows hold, while rows already stored
            // keep the old text.
            b.Property(x => x.Type).HasConversion<string>();
            b.Property(x => x.Action).HasConversion<string>();
            b.Property(x => x.Status).HasConversion<string>();
        });
    }
}
