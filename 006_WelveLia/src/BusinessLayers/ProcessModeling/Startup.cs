/*
 * Fills the dependency injection container for the process modeling module, with
 * AddProcessModelingServices as the single entry point that the host calls. That method registers
 * most services as scoped, so each DI scope (in ASP.NET Core, each request) gets its own instance.
 * A few registrations are singletons or hosted services that live for the whole application. It
 * calls AddApprovalServices and AddExternalStorage for their groups, then uses
 * ScanAndRegisterHandlers to find domain event handlers by reflection. Some interfaces are
 * forwarded to an already registered implementation and then wrapped with Decorate, so the order
 * of registrations matters.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelveLia.Application.DTOs.Common.Converters;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.Infrastructure.BackgroundServices;
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.Services;
using WelveLia.Services.Allocation;
using WelveLia.Services.ProcessModeling.Approval.Validations;
using WelveLia.Services.AiAssistant.MapApply;
using WelveLia.Services.BusinessProcessRegistry;
using WelveLia.Services.BusinessProcessRegistry.Queries;
using WelveLia.Services.BusinessProcessRegistry.Loading;
using WelveLia.Services.DataSets;
using WelveLia.Services.DataSets.ObjectSource.Validators;
using IRegistryService = WelveLia.Services.BusinessProcessRegistry.IBusinessProcessRegistryService;
using WelveLia.Services.OrgStructure;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services.ProcessModeling.Approval;
using WelveLia.Services.ProcessModeling.Map.Cascade;
using WelveLia.Services.ProcessModeling.Map.Inheritance;
using WelveLia.Services.ProcessModeling.Map.ObjectSource;
using WelveLia.Services.ProcessModeling.Projections;
using WelveLia.Services.ProcessModeling.Tree;
using WelveLia.Services.ProcessModeling.Branch;
using WelveLia.Services.Matrix;
using WelveLia.Services.ExternalStorage;
using WelveLia.Projections;
using WelveLia.Infrastructure.EventSourcing;
using WelveLia.Infrastructure.EventSourcing.Versioning;
using WelveLia.Domain.ProcessModeling.Interfaces;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.Allocation;
using WelveLia.Application.Interfaces.Matrix;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Helpers.AiParser;
using WelveLia.Services;
using WelveLia.Services.AiAssistant;
using WelveLia.Services.BusinessProcessRegistry;
using WelveLia.Services.BusinessProcessRegistry.Queries;
using WelveLia.Services.BusinessProcessRegistry.Loading;
using WelveLia.Services.DataSets;
using WelveLia.Services.DataSets.ObjectSource.Validators;
using WelveLia.Services.ExternalStorage;
using WelveLia.Services.Interfaces;
using WelveLia.Services.OrgStructure;
using WelveLia.Services.ProcessModeling.Approval;
using WelveLia.Services.ProcessModeling.Branch;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Application.Interfaces.ProcessModeling.Branch;
using WelveLia.Services.ProcessModeling.Map.Cascade;
using WelveLia.Services.ProcessModeling.Map.ObjectSource;
using WelveLia.Services.ProcessModeling.Projections;
using WelveLia.Services.ProcessModeling.Tree;
using WelveLia.Infrastructure.BackgroundJobs;
using WelveLia.Infrastructure.EventSourcing;
using WelveLia.Infrastructure.EventSourcing.Versioning;
using WelveLia.Infrastructure.Repositories.ProcessModeling;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Infrastructure.Stores;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Projections;
using FluentValidation;

namespace WelveLia.BusinessLayers.ProcessModeling;

/// <summary>
/// Регистрация сервисов для модуля процессного моделирования
/// </summary>
internal static class Startup
{
    /// <summary>
    /// Регистрация доменных сервисов.
    /// </summary>
    internal static IServiceCollection AddProcessModelingServices(
        this IServiceCollection services)
    {
        // Business Process Registry Services
        services.AddScoped<IBusinessProcessRegistryService, BusinessProcessRegistryService>();
        // Each registry interface maps to one implementation; registering the same interface again
        // later would make the last registration win for single resolution.
        services.AddScoped<IRegistryQueries, RegistryQueries>();
        // Scoped lifetime means the loader and the services that use it share one instance within
        // a scope but not across scopes.
        services.AddScoped<IRegistryPropertyLoader, RegistryPropertyLoader>();
        services.AddScoped<IPropertyTemplateAccessResolver, PropertyTemplateAccessResolver>();
        // Registration order inside this group does not matter, because the container resolves
        // dependencies only when a service is requested.
        services.AddScoped<IRegulationTemplateService, RegulationTemplateService>();

        // Matrix Services
        services.AddScoped<IMatrixService, MatrixService>();
        // The matrix services are scoped like the registry services, so any of them may depend on
        // the others without a lifetime mismatch.
        services.AddScoped<IMatrixResolutionService, MatrixResolutionService>();
        // A scoped service must not be injected into a singleton, so any singleton that needs
        // matrix data cannot take these by constructor.
        services.AddScoped<IMatrixPropertyAvailabilityService, MatrixPropertyAvailabilityService>();

        // Registered only as its concrete class, so consumers must ask for
        // RegulationStyleFileCleanupService itself rather than an interface.
        services.AddScoped<RegulationStyleFileCleanupService>();

        // Регламент TipTap JSON → docx (экспорт + предпросмотр в диалоге редактора)
        services.AddScoped<WelveLia.Export.TipTapToDocx.TipTapToDocxConverter>();

        // Core Property & Fork Services
        services.AddScoped<IDynamicPropertyActualizer, DynamicPropertyActualizer>();
        
        // Единый производитель read-моделей карты для view-режимов (Базовый/История/Развёртывание)
        services.AddScoped<IMapProjectionReadStateSource, MapProjectionReadStateSource>();

        // Map property mutation orchestration
        services.AddScoped<IMapPropertyFreezeService, MapPropertyFreezeService>();
        
        // Inheritance & Cascade Resolvers
        services.AddScoped<IPropertyInheritanceResolver, PropertyInheritanceResolver>();
        
        // Object Source Property Services
        services.AddScoped<WelveLia.Services.Interfaces.IObjectSourcePropertyResolver, ObjectSourcePropertyResolver>();
        // The fully qualified names pick the WelveLia.Services.Interfaces versions, whatever other
        // imported namespaces also contain.
        services.AddScoped<WelveLia.Services.Interfaces.IObjectInstanceValueProvider, ObjectInstanceValueProvider>();
        // The value provider and the snapshot writer are separate registrations, so within one
        // scope each is a single instance that its consumers share.
        services.AddScoped<WelveLia.Services.Interfaces.IObjectInstanceSnapshotWriter, ObjectInstanceSnapshotWriter>();
        

      
        // Cascade Property Resolution Services
        services.AddScoped<CascadePropertyResolver>();
        // The concrete CascadePropertyResolver registered just above and the interface mapping
        // below are separate registrations.
        services.AddScoped<ICascadeQueries, CascadeQueries>();
        services.AddScoped<ICascadePropertyResolver, CascadePropertyResolver>();
        
        // DataSets Services
        services.AddScoped<IDataSetFacade, DataSetFacade>();
        // The factory returns the scoped IDataSetFacade instance, so IDataSetFacade and
        // IOhsRowMutationFacade resolve to the same DataSetFacade object within a scope.
        services.AddScoped<IOhsRowMutationFacade>(sp => sp.GetRequiredService<IDataSetFacade>());
        // Decorate rewrites the IOhsRowMutationFacade registration already in the container, so it
        // has to come after the line above. Callers of IOhsRowMutationFacade get the decorator
        // wrapping the facade, while callers of IDataSetFacade get the facade directly.
        services.Decorate<IOhsRowMutationFacade, OhsSyncDataSetFacadeDecorator>();
        // The sync services are plain scoped mappings with no forwarding or decoration.
        services.AddScoped<IOhsRelatedDataSyncService, OhsRelatedDataSyncService>();
        services.AddScoped<IMapRelatedAllocationSyncService, MapRelatedAllocationSyncService>();
        services.AddScoped<IDataSetQueryFacade, DataSetQueryFacade>();
        // IDataSetQueryFacade and IDataSetService are independent registrations and do not share
        // the DataSetFacade instance.
        services.AddScoped<IDataSetService, DataSetService>();

        // OrgStructure Services
        services.AddScoped<IOrgStructureService, OrgStructureService>();
        // The org structure services are scoped and resolved on demand, so their order here has no
        // effect.
        services.AddScoped<IOrgStructureTemplateService, OrgStructureTemplateService>();
        services.AddScoped<IOrgStructureBusinessRolesService, OrgStructureBusinessRolesService>();

        // DataSets Validators
        services.AddScoped<IValidator<WelveLia.Services.DataSets.ObjectSource.ObjectSourceValidationContext>,
            ObjectSourceConfigurationValidator>();

        // Event Sourcing Services (CQRS)
        services.AddScoped<IEventStore, WelveLia.Infrastructure.Stores.EventStore>();
        // The event store, snapshot store and branch metadata store are scoped, and the aggregate
        // repository factory below pulls all three from the same provider.
        services.AddScoped<ISnapshotStore, SnapshotStore>();
        // The fully qualified Persistence.Stores name selects this BranchMetadataStore over any
        // other type with that name among the imports.
        services.AddScoped<IBranchMetadataStore, WelveLia.Infrastructure.Persistence.Stores.BranchMetadataStore>();
        // Scoped like the stores above, so it lives for one scope.
        services.AddScoped<IPublishedVersionRepository, PublishedVersionRepository>();
        
        // Branch Services (Platform 2.0)
        services.AddScoped<Application.Interfaces.ProcessModeling.Branch.IBranchService, BranchService>();
        // The branch interfaces are written with the Application.Interfaces prefix so that the
        // branch namespace is pinned explicitly.
        services.AddScoped<Application.Interfaces.ProcessModeling.Branch.IMergeService, MergeService>();
        // Registered as a concrete class with no interface.
        services.AddScoped<Services.ProcessModeling.Branch.DiscardService>();
        // The branch info factory is scoped and resolved per scope like the other branch services.
        services.AddScoped<Application.Interfaces.ProcessModeling.Branch.IBranchInfoFactory, BranchInfoFactory>();

        // Aggregate Repositories
        services.AddScoped<IAggregateRepository<MapAggregate>>(provider =>
            new AggregateRepository<MapAggregate>(
                provider.GetRequiredService<IEventStore>(),
                provider.GetRequiredService<ISnapshotStore>(),
                provider.GetRequiredService<IBranchMetadataStore>(),
                agg => agg.CurrentBranchId,
                provider.GetRequiredService<ILogger<AggregateRepository<MapAggregate>>>(),
                provider.GetService<IHotLayerStore>()));
        
        // ProjectionOutbox Worker & Tree Rebuild
        services.AddHostedService<ProjectionOutboxWorker>();
        // AddHostedService registers a singleton that the host starts and stops with the
        // application. Such a service cannot receive the scoped services above by constructor
        // injection.
        services.AddHostedService<WelveLia.Infrastructure.BackgroundJobs.TreeRebuildWorker>();
        // The validator is scoped and registered as a concrete class, so it is requested by type.
        services.AddScoped<WelveLia.Services.ProcessModeling.Map.TreeConsistencyValidator>();
        // As a singleton, one queue instance is shared by every scope and by the hosted services
        // for the life of the process.
        services.AddSingleton<
            WelveLia.Infrastructure.BackgroundJobs.IPropertyRebuildQueue,
            WelveLia.Infrastructure.BackgroundJobs.InMemoryPropertyRebuildQueue>();
        
        // JSON Serialization for DomainEvent
        services.Configure<JsonSerializerOptions>(opts =>
        {
            // These options reach only code that reads IOptions<JsonSerializerOptions> from the
            // container. A serializer created with its own options does not get the
            // DomainEventConverter.
            opts.Converters.Add(new DomainEventConverter());
            // With camelCase, a property named BranchId is written and read as branchId in JSON
            // produced with these options.
            opts.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        });
        
        // Auto-register DomainEvent Handlers via Reflection
        ScanAndRegisterHandlers(services, typeof(Program).Assembly);
        
        // MapCommand Serializer (Запись команд карты в файлы)
        services.AddSingleton<MapCommandSerializer>();
        // The command serializer above is a singleton, so this hosted service and every scope work
        // with the same instance.
        services.AddHostedService<MapCommandSerializerCleanupService>();
        
        // Map ACL Services (Layer 2 - Anti-Corruption Layer)
        services.AddScoped<IBranchResolverService, BranchResolverService>();
        // The map services from here on are scoped; MapCommandDispatcher, MapCollectorService and
        // TreeQueryService are requested by their concrete types.
        services.AddScoped<IMapQueryService, MapQueryService>();
        services.AddScoped<IMapCanvasQueryService, MapCanvasQueryService>();
        // The application service and the query services are separate scoped registrations, each
        // resolved once per scope.
        services.AddScoped<IMapApplicationService, MapApplicationService>();
        services.AddScoped<IMapMetadataService, MapMetadataService>();
        // Because it has no interface mapping, consumers must depend on MapCommandDispatcher
        // directly.
        services.AddScoped<MapCommandDispatcher>();
        services.AddScoped<MapCollectorService>();
        // Scoped, so one TreeQueryService instance serves a whole scope.
        services.AddScoped<TreeQueryService>();
        
        // Tree Materializer Service
        services.AddScoped<Application.Interfaces.ProcessModeling.Tree.ITreeMaterializerService, TreeMaterializerService>();
        
        // Property Materializer Service
        services.AddScoped<IPropertyMaterializerService, PropertyMaterializerService>();

        // Tree Change Notification Service
        services.AddScoped<Application.Interfaces.ProcessModeling.Tree.ITreeChangeNotificationService, TreeChangeNotificationService>();

        // Analytic link reconciler
        services.AddScoped<Application.Interfaces.ProcessModeling.Tree.IAnalyticLinkReconciler, AnalyticLinkReconciler>();

        // Property Validation & Calculation Services (Platform 2.0)
        services.AddScoped<IPropertyValidationService, PropertyValidationService>();
        // The validation, fork calculation and actualization services are scoped and can depend on
        // each other freely.
        services.AddScoped<ICalculateForkDataService, CalculateForkDataService>();
        // Any singleton that needs actualization cannot take this scoped service by constructor.
        services.AddScoped<IPropertyActualizationService, PropertyActualizationService>();
        
        // Event Dispatcher & Projects (Platform 2.0 - Outbox Dispatcher Pattern)
        services.AddScoped<ICalloutPropertyService, CalloutPropertyService>();
        // ProjectionsService and EventDispatcherProjector are concrete scoped registrations.
        services.AddScoped<ProjectionsService>();
        // Scoped, so each scope gets its own projector instance.
        services.AddScoped<EventDispatcherProjector>();
        // Scoped, so each scope has its own collector, and actions gathered in one scope are not
        // seen by another.
        services.AddScoped<IPostCommitActionCollector, PostCommitActionCollector>();
        // Being a singleton, this service must not take any of the scoped services above by
        // constructor; injecting them would capture one scope's instance for the whole application
        // lifetime.
        services.AddSingleton<IProjectionRebuildService, ProjectionRebuildService>(); // Singleton, shared state between Rebuild and Outbox
        
        // Map Comment + Permissions
        services.AddScoped<IMapCommentService, MapCommentService>();
        // Comment and permission services are scoped and independent of each other.
        services.AddScoped<IMapPermissionsService, MapPermissionsService>();

        // Approval module services
        services.AddApprovalServices();
        
        // External Storage Services
        services.AddExternalStorage();

        // AiParser + Process map ai service
        services.AddScoped<IAiMessageParser, AiMessageParser>();
        // The parser and the two AI map services are scoped, so each scope gets fresh instances.
        services.AddScoped<IProcessMapAiService, ProcessMapAiService>();
        services.AddScoped<IAiMapApplyService, AiMapApplyService>();

        // Returning the same collection lets the caller chain further registrations.
        return services;
    }
    
    /// <summary>
    /// Регистрация сервисов Approval модуля
    /// </summary>
    private static IServiceCollection AddApprovalServices(this IServiceCollection services)
    {
        // Approval domain services
        services.AddScoped<IApprovalTemplateService, WelveLia.Services.Approval.ApprovalTemplateService>();
        
        // Validators
        services.AddScoped<IValidator<WelveLia.Application.DTOs.ProcessModeling.Approval.StartApprovalRequestDto>,
            WelveLia.Application.DTOs.ProcessModeling.Approval.StartApprovalRequestDtoValidator>();

        // Validators for state transition operations
        services.AddScoped<IValidator<WelveLia.Services.ProcessModeling.Approval.Validations.StateTransitionValidator.TransitionModel>,
            TransitionModelValidator>();

        // State transition validator
        services.AddScoped<IStateTransitionValidator, StateTransitionValidator>();
        
        // ApprovalProcessService - Facade Pattern
        services.AddScoped<IApprovalHistoryService, ApprovalHistoryService>();
        // These four services are scoped and are the parts that the facades below can combine
        // within one scope.
        services.AddScoped<IApprovalNotificationService, ApprovalNotificationService>();
        // Registered like the other stage-related services, one instance per scope.
        services.AddScoped<IApprovalStageService, ApprovalStageService>();
        // The publication service follows the same scoped pattern.
        services.AddScoped<IApprovalPublicationService, ApprovalPublicationService>();
        
        // Read-side facade and Command-side facade
        services.AddScoped<Application.Interfaces.ProcessModeling.Approval.IApprovalProcessQueryFacade, 
            ApprovalProcessQueryFacade>();
        // The query and command facades are separate registrations, so they are two different
        // instances even within one scope.
        services.AddScoped<Application.Interfaces.ProcessModeling.Approval.IApprovalProcessCommandFacade, 
            ApprovalProcessCommandFacade>();
        
        // ApprovalProcessService - фасад, который композитит все сервисы
        services.AddScoped<ApprovalProcessService>();
        // Регистрация через конкретную реализацию
        services.AddScoped<Application.Interfaces.ProcessModeling.Approval.IApprovalProcessService>(sp => 
            sp.GetRequiredService<ApprovalProcessService>());
        // Регистрация сужённого интерфейса для email-triggered start и calendar-trigger
        services.AddScoped<Application.Interfaces.ProcessModeling.Approval.IApprovalStartService>(sp =>
            sp.GetRequiredService<ApprovalProcessService>());
            
        // Decorator: блокирует approval trigger-start при редактировании черновика шаблона админом
        services.Decorate<
            Application.Interfaces.ProcessModeling.Approval.IApprovalStartService,
            WelveLia.Services.ProcessModeling.Approval.ApprovalStartWithTemplateEditGuardService>();

        // The interface registrations above use factories that return the concrete
        // ApprovalProcessService, so within a scope both interfaces share one instance. Decorate
        // then wraps only IApprovalStartService. Callers of IApprovalStartService go through
        // ApprovalStartWithTemplateEditGuardService, while callers of IApprovalProcessService
        // reach ApprovalProcessService directly.
        return services;
    }
    
    /// <summary>
    /// Регистрация сервисов External Storage
    /// </summary>
    private static IServiceCollection AddExternalStorage(this IServiceCollection services)
    {
        // The storage service and the object storage backend are both scoped, so within a scope
        // they see each other's single instances.
        services.AddScoped<IExternalStorageService, ExternalStorageService>();
        // IObjectStorage is mapped to PostgresStorage here, and a later registration of
        // IObjectStorage would replace it for single resolution.
        services.AddScoped<IObjectStorage, PostgresStorage>();
        // Returns the collection so that the caller can keep chaining registrations.
        return services;
    }


    
    /// <summary>
    /// Автоматическая регистрация всех IDomainEventHandler через Reflection
    /// </summary>
    private static void ScanAndRegisterHandlers(
        IServiceCollection services,
        Assembly assembly)
    {
        // This is the open generic definition, and comparing each interface's
        // GetGenericTypeDefinition with it matches every closed form. Only the assembly passed in
        // is scanned, and the caller passes the one that contains Program. GetTypes throws
        // ReflectionTypeLoadException if any type in the assembly fails to load.
        var handlerInterfaceType = typeof(WelveLia.Projections.IDomainEventHandler<>);
        
        // Поиск всех типов которые реализуют IDomainEventHandler<T>
        var handlerTypes = assembly.GetTypes()
            .Where(t => t.GetInterfaces().Any(i =>
                i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterfaceType) &&
                !t.IsAbstract && !t.IsInterface);
        
        // A class implementing IDomainEventHandler<A> and IDomainEventHandler<B> gets two
        // registrations, one per interface. Several classes handling the same event all stay
        // registered, so IEnumerable<IDomainEventHandler<A>> yields every one of them.
        // GetRequiredService<IDomainEventHandler<A>> returns only the last one registered.
        // Abstract types and interfaces are filtered out above because the container cannot
        // construct them.
        foreach (var handlerType in handlerTypes)
        {
            // Получить все интерфейсы handler'а
            var interfaces = handlerType.GetInterfaces()
                .Where(i => i.IsGenericType && 
                       i.GetGenericTypeDefinition() == handlerInterfaceType);
            
            // Регистрировать handler для каждого интерфейса
            foreach (var interfaceType in interfaces)
            {
                // Регистрация: IDomainEventHandler<AnnounceTaskCreatedEvent> -> AnnounceTaskCreatedHandler
                services.AddScoped(interfaceType, handlerType);
            }
        }
    }
}
