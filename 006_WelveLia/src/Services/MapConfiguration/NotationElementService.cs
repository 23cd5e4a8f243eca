/*
 * Manages the notation elements of process maps. It turns elements and their level assignments on
 * or off, binds property templates to per-level node templates, saves or resets element styles
 * checked against minimal shape sizes, and builds a grouped catalog of a notation's elements plus
 * a fixed connector group. Each write method loads tracked entities through the shared context,
 * changes them and commits with one SaveChangesAsync at the end. An exception thrown partway
 * through a batch therefore leaves all of that batch unsaved.
 */
using MapsterMapper;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Application.Exceptions;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Notation;
using WelveLia.InputModels.NotationElements;
using WelveLia.Models;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Constants;
using Npgsql;
using WelveLia.Application.Interfaces.Core.Security;
using Microsoft.EntityFrameworkCore.Diagnostics;
using WelveLia.Common.Interfaces;
using WelveLia.Helpers;

namespace WelveLia.Services.MapConfiguration;

public partial class NotationElementService : INotationElementService, IScopedService
{
    private readonly ICacheService _cache;
    private readonly IMapper _mapper;
    /// <summary>
    /// Every write in one call goes through this context's change tracker, which is why a single
    /// save at the end of each method is enough.
    /// </summary>
    private readonly PSDatabaseContext _dbContext;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<NotationElementService> _logger;
    private readonly IAccessEvaluationService _accessEvaluationService;

    public NotationElementService(
        PSDatabaseContext dbContext,
        ILogger<NotationElementService> logger,
        IStringLocalizer<SharedResource> localizer,
        ICacheService cache,
        IMapper mapper,
        IAccessEvaluationService accessEvaluationService)
    {
        _cache = cache;
        _mapper = mapper;
        _dbContext = dbContext;
        _localizer = localizer;
        _logger = logger;
        _accessEvaluationService = accessEvaluationService;
    }

    /// <summary>
    /// Returns the number of rows the final save wrote. An empty list changes nothing and returns
    /// 0.
    /// </summary>
    public async Task<int> UpdateNotationElements(List<NotationElementUpdateRequest> notationElementModels)
    {
        foreach (var notationElementModel in notationElementModels)
        {
            // A missing level number means the request switches the element's own IsActive flag,
            // so LevelSettings need not be loaded.
            if (notationElementModel.LevelNumber == null)
            {
                var notationElement = await _dbContext.NotationElements
                    .FirstOrDefaultAsync(x => x.Id == notationElementModel.Id);
                if (notationElement == null)
                    throw new NotFoundException(_localizer["NotationElementNotFound"].ToString());

                notationElement.IsActive = notationElementModel.IsActive;
            }
            else
            {
                var notationElement = await _dbContext.NotationElements
                    .Include(x => x.LevelSettings).FirstOrDefaultAsync(x => x.Id == notationElementModel.Id);

                if (notationElement == null)
                    throw new NotFoundException(_localizer["NotationElementNotFound"].ToString());

                if (notationElementModel.IsActive)
                {
                    // Activating with a level number attaches the level setting that carries that
                    // number to the element's LevelSettings.
                    notationElement.LevelSettings.Add(await _dbContext.LevelSettings
                        .FirstOrDefaultAsync(x => x.LevelNumber == notationElementModel.LevelNumber));
                }
                else
                {
                    // Deactivating rebuilds the collection without that level. For example, levels
                    // 1, 2 and 3 with LevelNumber 2 leave 1 and 3. The cast to int lets the stored
                    // level number be compared with the request's value.
                    notationElement.LevelSettings =
                        notationElement.LevelSettings.Where(x => (int)x.LevelNumber != notationElementModel.LevelNumber).ToList();
                }
                _dbContext.NotationElements.Update(notationElement);
            }
        }
        // The save runs only after every request was applied. If any element was missing, the
        // exception above stops the method before this line and nothing from the batch is written.
        int result = await _dbContext.SaveChangesAsync();
        return result;
    }

    /// <summary>
    /// Сохранение стиля нотации
    /// </summary>
    /// <exception cref="NotFoundException"></exception>
    /// <exception cref="ArgumentException"></exception>
    public async Task UpdatePropertyTemplatesBinding(UserDto user, PropertyTemplatesBindingDto[] dtos, CancellationToken cancellationToken = default)
    {
        // Each element keeps one node template per level; its property templates are the binding.
        foreach (var dto in dtos)
        foreach (var lb in dto.LevelBindings)
        {
            // Property templates are loaded with the node template so that RemoveAll and the set
            // of bound ids below work on the current bindings.
            var nt = await _dbContext.NodeTemplates.Include(t => t.PropertyTemplates)
                .FirstOrDefaultAsync(t => t.NotationElementId == dto.NotationElementId && t.LevelId == lb.LevelId, cancellationToken);
            if (nt == null)
            {
#pragma warning disable CS0612
                nt = new NodeTemplate { Name = $"{dto.NotationElementId}_{lb.LevelId}", NotationElementId = dto.NotationElementId, LevelId = lb.LevelId, PropertyTemplates = [] };
#pragma warning restore CS0612
                _dbContext.NodeTemplates.Add(nt);
            }
            // Unbinding runs before binding, and the set of bound ids is taken after it. An id in
            // both lists therefore ends up bound.
            nt.PropertyTemplates.RemoveAll(p => lb.UnbindTemplateIds.Contains(p.Id));
            var have = nt.PropertyTemplates.Select(p => p.Id).ToHashSet();
            // Only templates not already bound are fetched, so ids that are already bound add no
            // duplicates. Ids with no matching property template add nothing.
            nt.PropertyTemplates.AddRange(await _dbContext.PropertyTemplates
                .Where(p => lb.BindTemplateIds.Contains(p.Id) && !have.Contains(p.Id)).ToListAsync(cancellationToken));
        }
        // New node templates and all binding changes from every dto are committed together.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task SaveNotationElementStyle(NotationElementStyles request)
    {
        // The element is found by its style record's id, not its own id. Notation is included
        // because the minimal size depends on both the notation name and the element name.
        var notationElement = await _dbContext.NotationElements
            .Include(x => x.Styles)
            .Include(x => x.Notation)
            .FirstOrDefaultAsync(x => x.Styles.Id == request.Id);

        if (notationElement == null)
            throw new NotFoundException(_localizer["NotationElementNotFound"].ToString());

        var (minWidth, minHeight) = DefaultShapeSettings.GetMinimalSize(notationElement.Notation.Name, notationElement.Name);

        // Sizes are validated before any style field is written, so a rejected request leaves the
        // tracked styles untouched.
        if (request.Width < minWidth)
            throw new ArgumentException($"Width must be greater than or equal to {minWidth}.", nameof(request));
        if (request.Height < minHeight)
            throw new ArgumentException($"Height must be greater than or equal to {minHeight}.", nameof(request));

        notationElement.Styles.Width = request.Width;
        notationElement.Styles.Height = request.Height;
        notationElement.Styles.FontSize = request.FontSize;
        notationElement.Styles.TextColor = request.TextColor;
        notationElement.Styles.FillColor = request.FillColor;
        notationElement.Styles.BorderColor = request.BorderColor;
        notationElement.Styles.BorderDashed = request.BorderDashed;
        notationElement.Styles.FontBold = request.FontBold;
        notationElement.Styles.FontItalic = request.FontItalic;
        notationElement.Styles.FontUnderline = request.FontUnderline;
        notationElement.Styles.FontStrikethrough = request.FontStrikethrough;

        await _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Сброс формата элемента нотации
    /// </summary>
    public async Task<StylesDTO> ResetElementStyle(Guid styleId, CancellationToken cancellationToken = default)
    {
        // Only the names and the style id are projected, so no element is tracked. The element is
        // matched by the id of its style record.
        var notation = await _dbContext.NotationElements
            .Select(x => new
            {
                ElementName = x.Name,
                NotationName = x.Notation.Name,
                StylesId = x.Styles.Id
            })
            .FirstOrDefaultAsync(x => x.StylesId == styleId, cancellationToken)
            ?? throw new NotFoundException(_localizer["NotationElementIsNotFound"]);

        // The helper builds the default styles from the element and notation names. Giving them
        // the existing styleId makes Update treat the object as the existing row and overwrite its
        // columns with the defaults.
        var defaultStyle = DefaultStylesHelper.GetNotationElementStyles(notation.ElementName, notation.NotationName);
        defaultStyle.Id = styleId;

        _dbContext.Update(defaultStyle);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The defaults are returned so the caller can redraw without reloading.
        return new StylesDTO(defaultStyle.Id,
            defaultStyle.Width,
            defaultStyle.Height,
            defaultStyle.TextColor,
            defaultStyle.FillColor,
            defaultStyle.BorderColor,
            defaultStyle.BorderType,
            defaultStyle.BorderDashed,
            defaultStyle.FontSize,
            defaultStyle.FontBold,
            defaultStyle.FontItalic,
            defaultStyle.FontUnderline ,
            defaultStyle.FontStrikethrough);
    }

    /// <summary>
    /// Получить каталог всех элементов по нотации
    /// </summary>
    /// <exception cref="Exception"></exception>
    /// <exception cref="NotFoundException"></exception>
    public async Task<IReadOnlyCollection<NotationCatalogByGroupGetModel>> GetCatalogByNotation(string notationName, CancellationToken cancellationToken = default)
    {
        // A null or empty name is rejected before any query runs.
        if (string.IsNullOrEmpty(notationName))
            throw new Exception("Notation name is required");

        // The name is upper-cased before it is compared. A notation that has no level settings
        // counts as not found.
        var notation = await _dbContext.Notations
            .FirstOrDefaultAsync(p => p.LevelSettings.Any() && p.Name == notationName.ToUpper(),
                cancellationToken: cancellationToken)
            ?? throw new NotFoundException(_localizer["NotationNotFound"].ToString());

        // Elements named "input" are left out of the catalog.
        var query = _dbContext.NotationElements
            .Where(p => p.Notation.Id == notation.Id && p.Name != "input");

        // Elements are grouped by Type and SubType. The title is SubType when it is set, otherwise
        // Type, or null when both are blank. For example, Type "event" with SubType "start" gives
        // "start", and Type "task" with a blank SubType gives "task". Within a group, elements are
        // ordered by DisplayName and labelled by localizing their Name.
        var result = await query
            .GroupBy(p => new { p.Type, p.SubType })
            .Select(g => new NotationCatalogByGroupGetModel(
                string.IsNullOrWhiteSpace(g.Key.SubType)
                    ? (string.IsNullOrWhiteSpace(g.Key.Type) ? null : g.Key.Type)
                    : g.Key.SubType,
                g.OrderBy(p => p.DisplayName)
                    .Select(p => new NotationCatalogElementGetModel(
                        p.Id,
                        p.Name,
                        _localizer[p.Name].ToString()))
                    .ToList()))
            .ToListAsync(cancellationToken: cancellationToken);

        // The connector group is added after the query so that it is sorted together with the
        // element groups.
        result.Add(GetConnectors());
        // Groups are ordered by title. Under the default comparer a null title sorts before any
        // string.
        return result.OrderBy(x => x.Title).ThenBy(x => x.Title == null).ToList();
    }

    /// <summary>
    /// Builds a fixed group of five connection types with ids 0 to 4. Each name comes from the
    /// ConnectionType enum and each label is localized from a Russian resource key.
    /// </summary>
    public NotationCatalogByGroupGetModel GetConnectors()
    {
        // The group title is the localized "LinkTypes" entry.
        var linkTypes = _localizer["LinkTypes"];
        return new NotationCatalogByGroupGetModel(linkTypes, new List<NotationCatalogElementGetModel>()
        {
            new(0, ConnectionType.Default.ToString(), _localizer["Стандартный"]),
            new(1, ConnectionType.Association.ToString(), _localizer["Ассоциация"]),
            new(2, ConnectionType.MessageFlow.ToString(), _localizer["Поток сообщений"]),
            new(3, ConnectionType.DefaultSequenceFlow.ToString(), _localizer["Поток управления по умолчанию"]),
            new(4, ConnectionType.ConditionalSequenceFlow.ToString(), _localizer["Условный поток управления"]),
        });
    }
}
