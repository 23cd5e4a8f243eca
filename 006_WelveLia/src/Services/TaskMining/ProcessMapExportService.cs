/*
 * Turns the recorded steps of a process or an operation from work analysis into a laid-out BPMN
 * diagram, either returned as a preview or saved as a new map. Both public methods go through
 * CompileAsync. It loads the variant sequences and the step flow, narrows them to any variants the
 * user chose, and builds the diagram by one of two modes. It then checks a node limit, runs the
 * "bpmn" layout strategy and converts the result back to nodes and connectors. Export also rejects
 * an empty result, writes the map, logs it and records an audit entry.
 */
using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.Infrastructure.Ai.Services.Layout;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Dtos;
using WelveLia.TaskMining.Export;
using WelveLia.TaskMining.Read;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.Services.TaskMining;

///<summary>Экспорт фактической исполнительской схемы из анализа работы в карту. Построение DFG и
///раскладка выполняются на сервере.</summary>
public sealed class ProcessMapExportService
{
   ///<summary>Максимум узлов (с учётом слияния кластеров) алгоритмической схемы.</summary>
   private const int MaxAlgorithmicNodeCount = 300;

   ///<summary>Максимум узлов прямой цепочки (последовательности шагов вариантов выполнения без слияния
   ///кластеров).</summary>
   private const int MaxDirectNodeCount = 600;

   /// <summary>
   /// Common input for both build modes. For a process, Flow is the header flow; for an operation,
   /// it is the cluster names of its steps.
   /// </summary>
   private sealed record ExportSource(
   IReadOnlyList<VariantSequenceDto> VariantSequences,
   IReadOnlyList<string> Flow);

   private readonly ProcessReadService processReadService;
   private readonly OperationReadService operationReadService;
   private readonly BpmnDiagramTemplatesProvider templatesProvider;
   private readonly NotationLayoutStrategyFactory layoutStrategyFactory;
   private readonly BpmnNotationCatalog notationCatalog;
   private readonly CompiledMapWriter compiledMapWriter;
   private readonly ISecurityAuditService auditService;
   private readonly IStringLocalizer<SharedResource> localizer;
   private readonly ILogger<ProcessMapExportService> logger;

   ///<summary>Создаёт сервис экспорта исполнительской схемы в карту.</summary>
   public ProcessMapExportService(
   ProcessReadService processReadService,
   OperationReadService operationReadService,
   BpmnDiagramTemplatesProvider templatesProvider,
   NotationLayoutStrategyFactory layoutStrategyFactory,
   BpmnNotationCatalog notationCatalog,
   CompiledMapWriter compiledMapWriter,
   ISecurityAuditService auditService,
   IStringLocalizer<SharedResource> localizer,
   ILogger<ProcessMapExportService> logger)
   {
      this.processReadService = processReadService;
      this.operationReadService = operationReadService;
      this.templatesProvider = templatesProvider;
      this.layoutStrategyFactory = layoutStrategyFactory;
      this.notationCatalog = notationCatalog;
      this.compiledMapWriter = compiledMapWriter;
      this.auditService = auditService;
      this.localizer = localizer;
      this.logger = logger;
   }

   ///<summary>Строит предпросмотр будущей карты без записи в базу.</summary>
   public async Task<CompiledMapPreviewDto> BuildPreviewAsync(
   ProcessMapSourceKind sourceKind,
   int localId,
   string? department,
   double edgeThresholdPercent,
   bool disableConnections = false,
   ProcessMapBuildMode buildMode = ProcessMapBuildMode.Algorithmic,
   IReadOnlyList<IReadOnlyList<string>>? selectedVariants = null,
   IReadOnlySet<string>? allowedDepartments = null,
   CancellationToken ct = default)
   {
      // The fixed name "preview" is used because nothing is saved. An empty schema yields an empty
      // preview here rather than an error.
      var (nodes, connectors) = await CompileAsync(
      sourceKind, localId, department, edgeThresholdPercent, "preview", disableConnections,
      buildMode, selectedVariants, allowedDepartments, ct);

      return BpmnLayoutAdapter.ToPreview(nodes, connectors);
   }

   ///<summary>Строит схему и сохраняет её новой картой. Возвращает идентификаторы заголовка и
   ///нотации созданной карты.</summary>
   public async Task<ExportedMapDto> ExportAsync(
   ProcessMapSourceKind sourceKind,
   int localId,
   string? department,
   ProcessMapExportOptions options,
   UserDto user,
   IReadOnlySet<string>? allowedDepartments = null,
   CancellationToken ct = default)
   {
      var (nodes, connectors) = await CompileAsync(
      sourceKind, localId, department, options.EdgeThresholdPercent, options.Name,
      options.DisableConnections, options.BuildMode, options.SelectedVariants,
      allowedDepartments, ct);

      // CompileAsync returns empty arrays when nothing survives compilation, for example when the
      // threshold cuts every transition. This check runs before writing, so no empty map is
      // created.
      if (nodes.Count == 0)
         throw new BadRequestException(
         "Нечего экспортировать: после отсечения редких переходов схема пуста.");

      // The map is written before logging and auditing, so if the write throws, neither entry is
      // produced.
      var (mapId, notationId) = await compiledMapWriter.WriteNewMapAsync(
      options.Name, options.Level, nodes, connectors, user, ct);

      // Any source kind other than Operation is described as a process in the audit text.
      var kind = sourceKind == ProcessMapSourceKind.Operation ? "операции" : "процесса";

      logger.LogInformation("Источник {SourceKind} {LocalId} экспортирован на карту {MapId} ({NodeCount} узлов)",
      sourceKind, localId, mapId, nodes.Count);

      // The notation is written as the literal "bpmn", the same name passed to the layout factory
      // in CompileAsync. Disabled arrows and the selected-variant count are appended only when
      // they apply.
      await auditService.LogInfo(new SecurityLogArguments<LoggableAction>
         {
            Action = LoggableAction.Create,
            ActionResult = AuditOperationResult.Success,
            Resource = options.Name,
            ResourceId = mapId.ToString(),
            Message = $"Создана карта \"{options.Name}\" экспортом {kind} {localId} " +
            $"из анализа работы. Уровень = {options.Level}, нотация = \"bpmn\", " +
            $"порог отсечения редких переходов = {options.EdgeThresholdPercent}%" +
            $", способ построения = {options.BuildMode}" +
            (options.DisableConnections ? ", стрелки отключены" : string.Empty) +
            (options.SelectedVariants is { Count: > 0 }
               ? $", выбранных вариантов выполнения = {options.SelectedVariants.Count}"
               : string.Empty)
         });

      return new ExportedMapDto(mapId, notationId);
   }

   private async Task<(IReadOnlyList<CompiledNode> Nodes, IReadOnlyList<CompiledConnector> Connectors)> CompileAsync(
       ProcessMapSourceKind sourceKind,
       int localId,
       string? department,
       double edgeThresholdPercent,
       string mapName,
       bool disableConnections,
       ProcessMapBuildMode buildMode,
       IReadOnlyList<IReadOnlyList<string>>? selectedVariants,
       IReadOnlySet<string>? allowedDepartments,
       CancellationToken ct)
   {
      // Both loaders throw NotFoundException instead of returning null, so source is always set
      // after this line.
      var source = sourceKind == ProcessMapSourceKind.Operation
      ? await LoadOperationAsync(localId, department, allowedDepartments, ct)
      : await LoadProcessAsync(localId, department, allowedDepartments, ct);

      // Filtering happens before the mode is chosen, so both build modes see the same narrowed
      // variant set.
      source = KeepSelectedVariants(source, selectedVariants);

      // Localized start and end labels are passed to both compilers.
      var startLabel = localizer["Start"].Value;
      var endLabel = localizer["End"].Value;

      var (elementIds, templates) = await templatesProvider.LoadAsync(ct);

      // Any build mode other than Direct falls back to the algorithmic graph. In Direct mode, the
      // same percentage is used as a variant threshold rather than an edge threshold.
      var compiled = buildMode == ProcessMapBuildMode.Direct
      ? CompileDirect(source, edgeThresholdPercent, mapName, elementIds, templates,
      startLabel, endLabel)
      : CompileAlgorithmic(source, edgeThresholdPercent, mapName, elementIds, templates,
      startLabel, endLabel);

      // An empty diagram returns early, before the notation catalog is loaded and before layout
      // runs. The caller decides whether empty is an error (export) or not (preview).
      if (compiled.Children.Count == 0)
         return (Array.Empty<CompiledNode>(), Array.Empty<CompiledConnector>());

      // The compiled map is converted to a process map, laid out by the "bpmn" strategy with the
      // notation catalog, then converted back to nodes and connectors.
      var processMap = BpmnLayoutAdapter.ToProcessMap(compiled, mapName);
      var (notationElements, notationConnectors) = await notationCatalog.LoadAsync(ct);

      var strategy = layoutStrategyFactory.Create("bpmn");
      var laid = await strategy.ApplyLayoutAsync(processMap, notationElements, notationConnectors, config: null, ct);
      var (nodes, connectors) = BpmnLayoutAdapter.ToCompiled(laid);

      // Connectors are built and present during layout; this flag only strips them from the
      // returned result, leaving node positions as laid out.
      return disableConnections
      ? (nodes, Array.Empty<CompiledConnector>())
      : (nodes, connectors);
   }

   ///<summary>Оставляет в источнике только варианты, выбранные пользователем. Пустой набор
   ///пропускает фильтр — источник экспортируется целиком.</summary>
   private static ExportSource KeepSelectedVariants(
       ExportSource source,
       IReadOnlyList<IReadOnlyList<string>>? selectedVariants)
   {
      // The pattern treats both null and an empty list as "no selection".
      if (selectedVariants is not { Count: > 0 })
         return source;

      // Candidates are built from both the sequences and the flow. The chosen ones are mapped back
      // to VariantSequenceDto, keeping their sequence and repetition count.
      var candidates = AutomationCandidateVariants.Merge(source.VariantSequences, source.Flow);
      var chosen = AutomationCandidateVariants.Choose(candidates, selectedVariants)
      .Select(variant => new VariantSequenceDto(variant.Sequence, variant.Repetitions))
      .ToList();

      // The with expression replaces only the variants; Flow stays as it was loaded.
      return source with { VariantSequences = chosen };
   }

   private async Task<ExportSource> LoadProcessAsync(
   int localId, string? department, IReadOnlySet<string>? allowedDepartments,
   CancellationToken ct)
   {
      // The process flow is taken from the details header.
      var details = await processReadService.GetDetailsAsync(localId, department, ct, allowedDepartments)
      ?? throw new NotFoundException($"Процесс {localId} не найден");

      return new ExportSource(details.VariantSequences, details.Header.Flow);
   }

   private async Task<ExportSource> LoadOperationAsync(
   int localId, string? department, IReadOnlySet<string>? allowedDepartments,
   CancellationToken ct)
   {
      // Only VariantSequences and Steps from the result are used. The flow is the steps' cluster
      // names in the order they are returned.
      var details = await operationReadService.GetDetailsAsync(
      localId, department, skip: 0, take: 0,
      allowedDepartments, ct)
      ?? throw new NotFoundException($"Операция {localId} не найдена");

      return new ExportSource(
      details.VariantSequences,
      details.Steps.Select(step => step.ClusterName).ToList());
   }

   private static CompiledMap CompileAlgorithmic(
       ExportSource source,
       double edgeThresholdPercent,
       string mapName,
       NotationElementIds elementIds,
       BpmnDiagramNodeTemplates templates,
       string startLabel,
       string endLabel)
   {
      // The threshold prunes rare transitions while the graph is built. An empty graph becomes an
      // empty map, which CompileAsync then turns into empty arrays.
      var graph = ProcessDfgBuilder.Build(
      source.VariantSequences, source.Flow, edgeThresholdPercent, startLabel, endLabel);

      if (graph.Nodes.Count == 0)
         return new CompiledMap { Children = [], Connectors = [] };

      // The limit is checked on graph nodes before compiling: 300 nodes pass, 301 throw. The
      // message asks for a higher threshold, which removes more rare transitions.
      if (graph.Nodes.Count > MaxAlgorithmicNodeCount)
         throw new BadRequestException(
             $"Схема слишком велика: {graph.Nodes.Count} узлов при пределе {MaxAlgorithmicNodeCount}. " +
             "Увеличьте порог отсечения редких переходов.");

      // Connectors are always compiled here; disabling them is handled in CompileAsync after
      // layout.
      return BpmnDiagramCompiler.Compile(
          mapName, default, graph, disableConnections: false, elementIds, templates, startLabel, endLabel);
   }

   private static CompiledMap CompileDirect(
       ExportSource source,
       double variantThresholdPercent,
       string mapName,
       NotationElementIds elementIds,
       BpmnDiagramNodeTemplates templates,
       string startLabel,
       string endLabel)
   {
      // Unlike the algorithmic mode, the threshold here filters out rare variants, and clusters
      // are not merged.
      var compiled = DirectChainCompiler.Compile(
          mapName, default, source.VariantSequences, source.Flow, variantThresholdPercent,
          elementIds, templates, startLabel, endLabel);

      // The limit is checked after compiling, on the child count: 600 pass, 601 throw. The message
      // also suggests switching to the algorithmic mode, whose node merging keeps diagrams
      // smaller.
      if (compiled.Children.Count > MaxDirectNodeCount)
         throw new BadRequestException(
             $"Схема слишком велика: {compiled.Children.Count} узлов при пределе {MaxDirectNodeCount}. " +
             "Увеличьте порог отсечения редких вариантов или выберите алгоритмический способ построения.");

      return compiled;
   }
}
