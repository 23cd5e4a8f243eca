/*
 * Stores and edits regulation templates through the EF database context, keeps their optional DOCX
 * style files in an external storage system folder, and exports a template for a chosen map as a
 * DOCX document. Listing, reading, creating, updating and deleting templates are single database
 * round trips, except that create and update also look up the style file's display name. Export
 * loads the template and the map canvas, writes an audit record, and renders a map screenshot in a
 * headless browser. It then downloads the style file and builds an export context with only the
 * property values the user may see, before the converter produces the bytes and a download file
 * name. The only state the instance holds is its injected services and a static table of
 * characters that are illegal in file names.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Exceptions.Concrete.ObjectNotFoundExceptions;
using WelveLia.ChromiumCore;
using WelveLia.ChromiumCore.Configuration;
using WelveLia.ChromiumCore.Models;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.ProcessModeling.Entities.RegulationTemplates;
using WelveLia.Export.TipTapToDocx;
using MapExportContext = WelveLia.Export.TipTapToDocx.MapExportContext;
using WelveLia.Export.TipTapToDocx.StepsTable;
using WelveLia.InputModels.RegulationTemplates;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services.ProcessModeling.Map.Export;
using WelveLia.Services.ExternalStorage;
using WelveLia.Shared.Resources;
using WelveLia.ViewModels.Storage;

namespace WelveLia.Services;

/// <summary>
/// Dependencies come through the primary constructor, and no mutable fields are declared, so
/// nothing is carried between calls except what the injected services themselves keep.
/// </summary>
public class RegulationTemplateService(
    PSDatabaseContext dbContext,
    TipTapToDocxConverter docxConverter,
    IPageScreenshotService pageScreenshotService,
    IMapCanvasQueryService mapCanvasQueryService,
    IPropertyMaterializerService propertyMaterializerService,
    IPropertyTemplateAccessResolver propertyTemplateAccessResolver,
    ISecurityAuditService securityAuditService,
    IExternalStorageService externalStorage,
    IOptions<ChromiumSettings> chromiumOptions,
    IStringLocalizer<SharedResource> localizer,
    ILogger<RegulationTemplateService> logger,
    ITtvMilestoneRecorder ttvMilestoneRecorder) : IRegulationTemplateService
{
    /// <summary>
    /// Запрещённые в имени файла символы: системные Windows-символы +
    /// path-разделители + null. Двойная защита: даже если экспортер
    /// отдаст имя карты с такими символами, итоговое имя файла не сломает
    /// browser-download и Content-Disposition.
    /// </summary>
    private static readonly char[] InvalidFileNameChars =
        { '/', '\\', ':', '*', '?', '"', '<', '>', '|', '\0' };
    /// <summary>
    /// Resource name stamped on every export audit record, next to the map id as resource id.
    /// </summary>
    private const string AuditOperationObject = "RegulationTemplate";

    #region Templates

    /// <summary>
    /// Untracked projection ordered by name; the third value is true exactly when a style file name
    /// is stored, which create and update set whenever a style file id is given.
    /// </summary>
    public async Task<RegulationTemplateListItem[]> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await dbContext.RegulationTemplates
            .AsNoTracking()
            .OrderBy(template => template.Name)
            .Select(template => new RegulationTemplateListItem(
                template.Id,
                template.Name,
                template.StyleFileName != null,
                template.CreatedAt))
            .ToArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Unlike update, delete and export, a missing template yields null here instead of an
    /// exception.
    /// </summary>
    public async Task<RegulationTemplateDetailResponse> GetByIdAsync(Guid id, UserDto user,
        CancellationToken cancellationToken = default)
    {
        var template = await dbContext.RegulationTemplates
            .AsNoTracking()
            .Where(template => template.Id == id)
            .Select(template => new
            {
                template.Id,
                template.Name,
                template.Description,
                template.Content,
                template.StyleFileId,
                template.StyleFileName,
                template.CreatedAt,
                template.UpdatedAt
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (template is null)
        {
            return null;
        }

        // Property template ids are pulled from the placeholders in the stored content and
        // resolved for this user, so the editor learns which referenced properties are available.
        var templateIds = PropertyPlaceholderExtractor.ExtractPropertyTemplateIds(template.Content);
        var references = await propertyTemplateAccessResolver.ResolveReferencesAsync(templateIds, user, cancellationToken);

        return new RegulationTemplateDetailResponse(
            template.Id,
            template.Name,
            template.Description,
            template.Content,
            template.StyleFileId,
            template.StyleFileName,
            template.CreatedAt,
            template.UpdatedAt,
            references);
    }

    /// <summary>
    /// The name is trimmed while description and content are stored as sent; the style file name is
    /// resolved before anything is added, so a missing style file throws and no row is created.
    /// </summary>
    public async Task<Guid> CreateAsync(Guid userId, CreateRegulationTemplateRequest request, CancellationToken cancellationToken = default)
    {
        var template = new RegulationTemplate
        {
            Id = Guid.NewGuid(),
            Name = request.Name.Trim(),
            Description = request.Description,
            Content = request.Content,
            StyleFileId = request.StyleFileId,
            StyleFileName = await ResolveStyleFileNameAsync(request.StyleFileId, cancellationToken),
            CreatedBy = userId,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        dbContext.RegulationTemplates.Add(template);
        await dbContext.SaveChangesAsync(cancellationToken);

        return template.Id;
    }

    public async Task UpdateAsync(Guid id, string userId, UpdateRegulationTemplateRequest request, CancellationToken cancellationToken = default)
    {
        // Loaded with tracking so the assignments below are written by SaveChangesAsync; an
        // unknown id throws before any change.
        var template = await dbContext.RegulationTemplates
            .FirstOrDefaultAsync(template => template.Id == id, cancellationToken)
            ?? throw new RegulationTemplateNotFoundException(id);

        template.Name = request.Name.Trim();
        template.Description = request.Description;
        template.Content = request.Content;
        template.StyleFileId = request.StyleFileId;
        // Re-resolved on every update, so the stored name follows the storage file; a null id
        // clears both id and name.
        template.StyleFileName = await ResolveStyleFileNameAsync(request.StyleFileId, cancellationToken);
        template.UpdatedAt = DateTimeOffset.UtcNow;

        await dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteAsync(Guid id, string userId, CancellationToken cancellationToken = default)
    {
        // ExecuteDeleteAsync sends one DELETE without loading the entity and returns the affected
        // row count, so zero means no template had this id.
        var deleted = await dbContext.RegulationTemplates
            .Where(template => template.Id == id)
            .ExecuteDeleteAsync(cancellationToken);

        if (deleted == 0)
        {
            throw new RegulationTemplateNotFoundException(id);
        }
    }

    #endregion

    #region Style files

    /// <summary>
    /// Get-or-create means the first call for the folder key creates the folder; the same key is
    /// used by UploadStyleFileAsync, so uploads land in the folder this method returns.
    /// </summary>
    public Task<Guid> GetStyleFolderIdAsync(string userId, CancellationToken cancellationToken = default)
    {
        return externalStorage.GetOrCreateSystemFolder(
            "regulation-export-templates",
            userId,
            cancellationToken);
    }

    /// <summary>
    /// Resolves (or creates) the style folder first, then lists its files.
    /// </summary>
    public async Task<IReadOnlyCollection<StorageFileGetDto>> GetStyleFilesAsync(string userId, CancellationToken cancellationToken = default)
    {
        var folderId = await GetStyleFolderIdAsync(userId, cancellationToken);
        return await externalStorage.GetByFolder(folderId, cancellationToken);
    }

    public Task<Guid> UploadStyleFileAsync(string userId, IFormFile file, CancellationToken cancellationToken = default)
    {
        return externalStorage.UploadToSystemFolder(
            "regulation-export-templates",
            userId,
            file,
            cancellationToken);
    }

    /// <summary>
    /// Only the storage file is removed here; templates whose StyleFileId points at it are not
    /// updated by this method.
    /// </summary>
    public Task DeleteStyleFileAsync(string userId, Guid fileId, CancellationToken cancellationToken = default)
    {
        return externalStorage.Delete(userId, [fileId], cancellationToken);
    }

    private async Task<string> ResolveStyleFileNameAsync(Guid? styleFileId, CancellationToken cancellationToken)
    {
        // No style file id means no style file, and returning null clears the stored name.
        if (styleFileId is not { } fileId)
        {
            return null;
        }

        // Display name is built as Title + "." + Extension, e.g. title "corporate" and extension
        // "docx" give "corporate.docx".
        var fileName = await dbContext.StorageFiles
            .AsNoTracking()
            .Where(file => file.Id == fileId)
            .Select(file => file.Title + "." + file.Extension)
            .FirstOrDefaultAsync(cancellationToken);

        // A given id with no storage row throws a localized NotFoundException, which aborts create
        // or update before saving.
        return fileName
            ?? throw new NotFoundException(localizer["Файл стилей не найден в хранилище"]);
    }

    #endregion

    #region Export

    public async Task<RegulationExportResult> ExportAsync(Guid id, Guid mapId, Guid branchId, UserDto user,
        string jwtToken, CancellationToken cancellationToken = default)
    {
        // Only the three columns the export needs are read, untracked.
        var template = await dbContext.RegulationTemplates
            .AsNoTracking()
            .Where(template => template.Id == id)
            .Select(template => new
            {
                template.Name,
                template.Content,
                template.StyleFileId
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (template is null)
        {
            throw new RegulationTemplateNotFoundException(id);
        }

        // Конкретная карта по mapId + branchId — пользователь в экспорте явно выбирает карту.
        var map = await mapCanvasQueryService.GetCanvasAsync(mapId, branchId, user, cancellationToken)
            ?? throw new MapNotFoundException(mapId);

        // Audit write failures are caught and logged inside WriteExportAuditAsync, so they never
        // stop the export.
        await WriteExportAuditAsync(AuditOperationResult.Success, template.Name, map, null, cancellationToken);

        // Browser, token and render problems come back as MapImageResult values rather than
        // exceptions; the converter also receives localized messages for those cases from
        // BuildLocalizedStrings.
        var image = await RenderMapImageAsync(mapId, branchId, jwtToken, cancellationToken);

        // Null here means the converter works without a style file, either because none is set or
        // because storage reported it missing.
        var styleFileBytes = await LoadStyleFileBytesAsync(template.StyleFileId, cancellationToken);

        // The template content is passed along so that properties named only in its placeholders
        // still get display names.
        var exportContext = await BuildMapExportContextAsync(map, template.Content, user, cancellationToken);

        var docx = await docxConverter.ConvertAsync(
            template.Content,
            styleFileBytes,
            exportContext,
            image,
            BuildLocalizedStrings(),
            cancellationToken);

        // The file name comes from the map title, not the template name.
        var fileName = BuildExportFileName(map.Title);

        return new RegulationExportResult(docx, fileName);
    }

    /// <returns>null — файл не задан или не найден в хранилище
    /// (экспорт со стандартным оформлением).</returns>
    private async Task<byte[]> LoadStyleFileBytesAsync(Guid? styleFileId, CancellationToken cancellationToken)
    {
        // A null id skips storage entirely and selects default styling.
        if (styleFileId is not { } fileId)
        {
            return null;
        }

        try
        {
            // Only the bytes are used; the second element of the storage result is discarded.
            var (bytes, _) = await externalStorage.DownloadAsBytes(fileId, cancellationToken);
            return bytes;
        }
        catch (NotFoundException)
        {
            // Only NotFoundException is downgraded to a warning; any other storage error
            // propagates and aborts the export.
            logger.LogWarning(
                "Файл стилей {FileId} не найден в хранилище — экспорт со стандартным оформлением",
                fileId);
            return null;
        }
    }

    private ExportLocalizedStrings BuildLocalizedStrings()
    {
        // Each localizer key is the Russian source text; the indexer returns the translation for
        // the current culture.
        return new ExportLocalizedStrings(
            MapRenderBrowserUnavailable: localizer["Не удалось отрендерить карту процесса: серверный Chromium недоступен."],
            MapRenderFailed: localizer["Не удалось отрендерить карту процесса при экспорте регламента."],
            EmptyMapPlaceholder: localizer["[Карта процесса]"],
            TableOfContentsPlaceholder: localizer["Обновите оглавление для отображения содержимого"],
            StepsTable: BuildStepsTableLocalization());
    }

    private StepsTableLocalization BuildStepsTableLocalization()
    {
        // Keys of the form "StepsTable.*" are looked up and unwrapped with .Value into plain
        // strings for the steps table.
        var strings = new StepsTableStrings(
            IntermediateEventPrefix: localizer["StepsTable.IntermediateEventPrefix"].Value,
            StartEvent: localizer["StepsTable.StartEvent"].Value,
            LabelSeparator: localizer["StepsTable.LabelSeparator"].Value,
            BoundaryEventCondition: localizer["StepsTable.BoundaryEventCondition"].Value,
            Parallel: localizer["StepsTable.Parallel"].Value,
            TruncationWarning: localizer["StepsTable.TruncationWarning"].Value);

        // Column ids are fixed, case-sensitive ordinal keys; only the header text is localized.
        var columnHeaders = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["stepNumber"] = localizer["StepsTable.Column.StepNumber"].Value,
            ["stepName"] = localizer["StepsTable.Column.StepName"].Value,
            ["previousStep"] = localizer["StepsTable.Column.PreviousStep"].Value,
            ["nextStep"] = localizer["StepsTable.Column.NextStep"].Value,
            ["condition"] = localizer["StepsTable.Column.Condition"].Value,
            ["input"] = localizer["StepsTable.Column.Input"].Value,
            ["output"] = localizer["StepsTable.Column.Output"].Value,
            ["itSystems"] = localizer["StepsTable.Column.ItSystems"].Value,
            ["performer"] = localizer["StepsTable.Column.Performer"].Value
        };

        return new StepsTableLocalization(strings, columnHeaders);
    }

    private string BuildExportFileName(string mapTitle)
    {
        // Имя файла клиенту: «Регламент_{название-карты}_{дата}.docx».
        // Недопустимые Windows-символы (/\:*?"<>|\0) заменяются на «_»,
        // дата защищает от одинаковых имён при повторном экспорте.
        var safeTitle = string.IsNullOrWhiteSpace(mapTitle) ? localizer["Процесс"].Value : mapTitle.Trim();
        // Sanitizing runs after the fallback title is chosen, e.g. "Sales: Q1/Q2" becomes "Sales_
        // Q1_Q2".
        var sanitized = SanitizeForFileName(safeTitle);
        // UTC date in the invariant culture, so the format stays yyyy-MM-dd regardless of the
        // server culture.
        var date = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return $"{localizer["Регламент"].Value}_{sanitized}_{date}.docx";
    }

    private static string SanitizeForFileName(string value)
    {
        // The buffer has the input's length and each character maps to exactly one output
        // character, so the result is always as long as the input.
        Span<char> buffer = stackalloc char[value.Length];
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            // Linear lookup in the ten-character table; any match becomes '_', other characters
            // are copied unchanged.
            buffer[i] = Array.IndexOf(InvalidFileNameChars, ch) >= 0 ? '_' : ch;
        }
        return new string(buffer);
    }

    /// <summary>
    /// Пишет запись об экспорте карты в регламент в audit-журнал. Ошибка записи
    /// не прерывает экспорт — она только логируется.
    /// </summary>
    private async Task WriteExportAuditAsync(
        AuditOperationResult result,
        string templateName,
        MapDto map,
        string message,
        CancellationToken cancellationToken)
    {
        // Everything, including message building, is inside the try, so any exception here ends as
        // a logged warning.
        try
        {
            // The label is fixed Russian text embedded in the audit message and is not localized.
            var resultLabel = result == AuditOperationResult.Success ? "Успех" : "Ошибка";
            var logMessage = $"Экспорт регламента «{templateName}» по карте «{map.Title}» " +
                             $"(branchId={map.BranchId}). Результат: {resultLabel}.";
            // A reason is appended only when one is passed; ExportAsync passes null.
            if (!string.IsNullOrEmpty(message))
            {
                logMessage += $" Причина: {message}";
            }

            // The map id is the resource id, and the template name is carried separately in the
            // payload.
            var logArgs = new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Export,
                ActionResult = result,
                Resource = AuditOperationObject,
                ResourceId = map.MapId.ToString(),
                Message = logMessage,
                Payload = new { TemplateName = templateName }
            };

            // Success is logged at info level and every other result at warning level.
            if (result == AuditOperationResult.Success)
            {
                await securityAuditService.LogInfo(logArgs, cancellationToken);
            }
            else
            {
                await securityAuditService.LogWarning(logArgs, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Не удалось записать audit-запись об экспорте регламента «{Template}» для карты {MapId}",
                templateName, map.MapId);
        }
    }

    /// <summary>
    /// Резолвит свойства карты (узлы и соединители) и формирует контекст экспорта.
    /// Значения берутся только из разрешённых пользователю шаблонов свойств;
    /// имена свойств резолвятся по объединению разрешённых шаблонов карты и
    /// шаблонов из {{propertyId.N}} плейсхолдеров регламента.
    /// </summary>
    private async Task<MapExportContext> BuildMapExportContextAsync(MapDto map, string templateContent, UserDto user, CancellationToken cancellationToken)
    {
        // map пришёл из контроллера уже отфильтрованным по авторизации —
        // материалайзер только резолвит имена/типы и конвертирует значения.
        var canvasValues = await propertyMaterializerService.GetExportPropertyValuesAsync(
            map.MapId, map.BranchId, map.Nodes, map.Connectors, cancellationToken);

        // Distinct template ids of properties that actually have values on this canvas.
        var usedTemplateIds = canvasValues.Select(value => value.PropertyTemplateId).Distinct().ToList();
        // The subset of those ids the user may read; it drives both the value filter and the
        // restricted key set below.
        var allowedTemplateIds = await propertyTemplateAccessResolver.ResolveAllowedAsync(usedTemplateIds, user, cancellationToken);

        // Ключи свойств карты, к шаблонам которых у пользователя нет доступа.
        var restrictedFieldKeys = usedTemplateIds
            .Where(templateId => !allowedTemplateIds.Contains(templateId))
            .Select(templateId => "property." + templateId.ToString(CultureInfo.InvariantCulture))
            .ToHashSet(StringComparer.Ordinal);

        // Значения и display-метаданные берутся только для разрешённых шаблонов,
        // поэтому значения restricted-свойств в документ не попадают.
        var displayTypeByTemplateId = await GetDisplayTypesByTemplateIdAsync(allowedTemplateIds, cancellationToken);

        // Localized true/false labels and day/hour/minute/second abbreviations used when
        // formatting values.
        var booleanLabels = new BooleanLabels(localizer["Истина"], localizer["Ложь"]);
        var durationUnits = new DurationUnits(
            localizer["д"], localizer["ч"], localizer["м"], localizer["с"]);

        // Builds element id → ("property.{templateId}" → formatted values), keeping only allowed
        // templates and dropping entries with no values; e.g. node "n1" with template 7 and raw
        // values "a", "b" gives itemsByElementId["n1"]["property.7"] = ["a", "b"], each value
        // passed through PropertyValueFormatter.
        var itemsByElementId = canvasValues
            .Where(value => allowedTemplateIds.Contains(value.PropertyTemplateId))
            .GroupBy(value => value.ElementId)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyDictionary<string, IReadOnlyList<string>>)group
                    .Where(value => value.Values.Count > 0)
                    .ToDictionary(
                        value => "property." + value.PropertyTemplateId.ToString(CultureInfo.InvariantCulture),
                        value => (IReadOnlyList<string>)value.Values
                            .Select(item =>
                            {
                                // A template with no matching base type row has no display type,
                                // so the formatter gets null for it.
                                PropertyDisplayType? displayType =
                                    displayTypeByTemplateId.TryGetValue(value.PropertyTemplateId, out var foundDisplayType)
                                        ? foundDisplayType
                                        : null;
                                return PropertyValueFormatter.Format(item, displayType, booleanLabels, durationUnits);
                            })
                            .ToList(),
                        StringComparer.Ordinal));

        // Flat variant of the same map with each list joined by ", ", e.g. ["a", "b"] becomes "a,
        // b".
        var propsByElementId = itemsByElementId.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyDictionary<string, string>)pair.Value
                .ToDictionary(item => item.Key, item => string.Join(", ", item.Value), StringComparer.Ordinal));

        // Shared empty maps give every node and connector non-null property dictionaries even when
        // it has no allowed values.
        var emptyProperties = new Dictionary<string, string>(StringComparer.Ordinal);
        var emptyItems = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

        // Missing positions become 0, and a ParentId that is null or not a Guid becomes a null
        // parent.
        var nodes = map.Nodes.Select(node => new NodeForExport(
            node.Id,
            node.Type,
            node.Data?.Label,
            propsByElementId.GetValueOrDefault(node.Id, emptyProperties),
            itemsByElementId.GetValueOrDefault(node.Id, emptyItems),
            node.Position?.X ?? 0,
            node.Position?.Y ?? 0,
            Guid.TryParse(node.ParentId, out var parentNodeId) ? parentNodeId : null, node.Height)).ToList();

        // Connectors also go out as NodeForExport, with the connection type as type text, zero
        // position, no parent and height 0, so their properties are looked up by element id just
        // like nodes.
        var connectors = map.Connectors.Select(connector => new NodeForExport(
            connector.Id,
            connector.Data?.ConnectionType?.ToString() ?? string.Empty,
            connector.Label,
            propsByElementId.GetValueOrDefault(connector.Id, emptyProperties),
            itemsByElementId.GetValueOrDefault(connector.Id, emptyItems),
            0,
            0, null, 0)).ToList();

        // A second connector projection keeps source, target and the typed connection type, which
        // the NodeForExport list does not carry.
        var connectorLinks = map.Connectors.Select(connector => new ConnectorForExport(
            connector.Id,
            connector.Data?.ConnectionType?.ToString() ?? string.Empty,
            connector.Label,
            connector.Source,
            connector.Target,
            connector.Data?.ConnectionType)).ToList();

        // Название нотации приводится к нижнему регистру и используется как ключ локализации.
        var notationDisplayName = map.NotationDto?.Name ?? map.Notation ?? string.Empty;
        // The notation name in lower case is the localizer key, e.g. "BPMN" becomes "bpmn"; an
        // empty name skips the lookup and yields an empty value.
        var typeLower = notationDisplayName.ToLowerInvariant();
        // Map-level placeholder values; the level is formatted with the invariant culture.
        var mapProperties = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["map.title"] = map.Title ?? string.Empty,
            ["map.level"] = map.Level.ToString(CultureInfo.InvariantCulture),
            ["map.notation"] = typeLower.Length == 0 ? string.Empty : localizer[typeLower].Value,
        };

        // Объединяем разрешённые шаблоны карты и шаблоны из плейсхолдеров регламента.
        var combinedTemplateIds = allowedTemplateIds
            .Union(PropertyPlaceholderExtractor.ExtractPropertyTemplateIds(templateContent))
            .ToList();

        // Names are resolved for the union, and templates that are not available or have no name
        // are dropped there.
        var propertyReferences = await ResolvePropertyNamesAsync(combinedTemplateIds, user, cancellationToken);

        return new MapExportContext(nodes, restrictedFieldKeys, mapProperties, connectors, propertyReferences, connectorLinks);
    }

    /// <summary>
    /// Резолвит имена свойств через авторизацию per-template. В результат попадают
    /// только доступные пользователю шаблоны с известным именем.
    /// </summary>
    private async Task<Dictionary<string, string>> ResolvePropertyNamesAsync(
        IReadOnlyCollection<int> templateIds, UserDto user, CancellationToken cancellationToken)
    {
        // An empty id list returns an empty map without calling the resolver.
        if (templateIds.Count == 0)
        {
            return [];
        }

        var references = await propertyTemplateAccessResolver.ResolveReferencesAsync(templateIds, user, cancellationToken);
        var result = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var reference in references)
        {
            // Unavailable references and references without a name get no entry.
            if (reference.Availability != PropertyReferenceAvailability.Available || reference.Name is null)
            {
                continue;
            }

            // Uses the same "property.{id}" key format as the value dictionaries built in
            // BuildMapExportContextAsync.
            result["property." + reference.Id.ToString(CultureInfo.InvariantCulture)] = reference.Name;
        }

        return result;
    }

    private async Task<Dictionary<int, PropertyDisplayType>> GetDisplayTypesByTemplateIdAsync(
        HashSet<int> allowedTemplateIds, CancellationToken cancellationToken)
    {
        // No allowed templates means no query is sent.
        if (allowedTemplateIds.Count == 0)
        {
            return [];
        }

        // Each property template is joined to base types through its TypeId matching
        // PropertyTypeId, giving the editor type and format used to display values.
        var templates = await dbContext.PropertyTemplates
            .AsNoTracking()
            .Where(template => allowedTemplateIds.Contains(template.Id))
            .Join(dbContext.BaseTypes,
                template => template.TypeId,
                baseType => baseType.PropertyTypeId,
                (template, baseType) => new
                {
                    template.Id,
                    EditorType = baseType.EditorType,
                    baseType.Format
                })
            .ToListAsync(cancellationToken);

        var dictionary = new Dictionary<int, PropertyDisplayType>();
        foreach (var template in templates)
        {
            // Indexer assignment means that if several base type rows match one template, the last
            // one read wins instead of throwing.
            dictionary[template.Id] = new PropertyDisplayType(template.EditorType, template.Format);
        }

        return dictionary;
    }

    private async Task<MapImageResult> RenderMapImageAsync(Guid mapId, Guid branchId, string jwtToken, CancellationToken cancellationToken)
    {
        // Browser availability is checked first, so no screenshot request is made when the browser
        // is unavailable.
        if (!pageScreenshotService.IsBrowserAvailable())
        {
            return MapImageResult.Failed(MapImageFailureReason.BrowserUnavailable, null);
        }

        // JWT обязателен: без него страница карты рендерится без авторизации
        // и скриншот карты получить нельзя.
        if (string.IsNullOrEmpty(jwtToken))
        {
            // A missing token is reported as RenderError with no exception attached.
            return MapImageResult.Failed(MapImageFailureReason.RenderError, null);
        }

        // The catch filter lets exceptions through when cancellation was requested; all other
        // failures are logged and returned as RenderError with the exception.
        try
        {
            // DPI comes from settings and becomes a scale factor over the 96 DPI baseline, e.g.
            // 192 gives 2.0 and 144 gives 1.5.
            var mapRenderDpi = chromiumOptions.Value.ExportMapDpi;
            var request = new ProcessMapScreenshotRequest
            {
                MapId = mapId,
                BranchId = branchId,
                JwtToken = jwtToken,
                Format = ExportFormat.PNG,
                DeviceScaleFactor = (double)mapRenderDpi / 96
            };

            var screenshotBytes = await pageScreenshotService.TakeScreenshotAsync(request, cancellationToken);

            // A null or zero-length screenshot gives the Empty result, which is separate from
            // Failed; otherwise the bytes travel with the DPI used to render them.
            return screenshotBytes is { Length: > 0 }
                ? MapImageResult.Image(screenshotBytes, mapRenderDpi)
                : MapImageResult.Empty;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Не удалось отрендерить карту {MapId} для экспорта регламента", mapId);
            return MapImageResult.Failed(MapImageFailureReason.RenderError, ex);
        }
    }

    private static bool ContentHasMapImage(string contentJson)
    {
        if (string.IsNullOrWhiteSpace(contentJson))
        {
            return false;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(contentJson);
            return HasNodeType(document.RootElement, "mapImage");
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
    }

    private static bool HasNodeType(System.Text.Json.JsonElement node, string nodeType)
    {
        switch (node.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Object:
                if (node.TryGetProperty("type", out var typeProperty)
                    && typeProperty.ValueKind == System.Text.Json.JsonValueKind.String
                    && typeProperty.GetString() == nodeType)
                {
                    return true;
                }

                if (node.TryGetProperty("content", out var contentProperty)
                    && HasNodeType(contentProperty, nodeType))
                {
                    return true;
                }

                return false;
            case System.Text.Json.JsonValueKind.Array:
                foreach (var child in node.EnumerateArray())
                {
                    if (HasNodeType(child, nodeType))
                    {
                        return true;
                    }
                }

                return false;
            default:
                return false;
        }
    }

    #endregion
}
