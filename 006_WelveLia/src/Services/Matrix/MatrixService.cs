/*
 * Manages matrix entities. Create, update and delete each persist through the unit of work,
 * commit, and only then write a security audit record and an info log. Reads either return the
 * searched entity list, a DTO whose axes carry per-template property availability, or a grid built
 * from a matrix resolution against a map. Create and update first run ValidateAxesAsync, which
 * finds which referenced property templates allow multiple values, runs the axis validator, and
 * turns the first error into a localized BusinessValidationException. Lookups that find nothing
 * throw NotFoundException with a localized message.
 */
using System.Linq.Expressions;
using Mapster;
using MapsterMapper;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.Matrix;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Matrix;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.Matrix;

public class MatrixService : IMatrixService
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<MatrixService> _logger;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ISecurityAuditService _securityAuditService;
    private readonly IMatrixPropertyAvailabilityService _matrixPropertyAvailabilityService;
    private readonly IMatrixResolutionService _matrixResolutionService;
    private readonly IMapper _mapper;

    /// <summary>
    /// Used as the audit Resource for all three write operations.
    /// </summary>
    private const string ResourceName = "Matrix";
    private const string MatrixNotFoundKey = "MatrixNotFound";
    /// <summary>
    /// These keys match the validator error types one-to-one in the switch inside
    /// ValidateAxesAsync.
    /// </summary>
    private const string MatrixAxisRequiredKey = "MatrixAxisRequired";
    private const string MatrixAxisConflictKey = "MatrixAxisConflict";
    private const string MatrixAxisMultiValueNotAllowedKey = "MatrixAxisMultiValueNotAllowed";

    public MatrixService(
        IUnitOfWork unitOfWork,
        ILogger<MatrixService> logger,
        IStringLocalizer<SharedResource> localizer,
        ISecurityAuditService securityAuditService,
        IMatrixPropertyAvailabilityService matrixPropertyAvailabilityService,
        IMatrixResolutionService matrixResolutionService,
        IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _logger = logger;
        _localizer = localizer;
        _securityAuditService = securityAuditService;
        _matrixPropertyAvailabilityService = matrixPropertyAvailabilityService;
        _matrixResolutionService = matrixResolutionService;
        _mapper = mapper;
    }

    public async Task<Domain.ProcessModeling.Entities.Matrix.Matrix> CreateAsync(
        MatrixWriteDto dto,
        CancellationToken cancellationToken)
    {
        // Validation runs on the mapped entity before anything is added, so an invalid dto throws
        // without touching the unit of work.
        var matrix = _mapper.Map<Domain.ProcessModeling.Entities.Matrix.Matrix>(dto);
        await ValidateAxesAsync(matrix, cancellationToken);

        _logger.LogInformation("Начало создания матрицы с ID: {MatrixId}", matrix.Id);

        await _unitOfWork.Matrices.AddAsync(matrix, cancellationToken);
        // The audit record is written only after the commit returns; if the commit throws, no
        // success record is logged.
        await _unitOfWork.CommitAsync(cancellationToken);

        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Create,
            ActionResult = AuditOperationResult.Success,
            Resource = ResourceName,
            ResourceId = matrix.Id.ToString(),
            Payload = new { MatrixName = matrix.Name }
        }, cancellationToken);

        _logger.LogInformation("Матрица с ID: {MatrixId} успешно создана", matrix.Id);
        return matrix;
    }

    public async Task UpdateAsync(Guid id, MatrixWriteDto dto, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Начало обновления матрицы с ID: {MatrixId}", id);

        // The detailed load is used here because the dto is mapped onto this entity and its axes
        // are then validated; delete only loads the bare entity.
        var matrix = await _unitOfWork.Matrices.GetByIdWithDetailsAsync(id, cancellationToken) ??
                     throw new NotFoundException(_localizer[MatrixNotFoundKey, id]);

        // This mutates the loaded entity in place; if validation then throws, this method has not
        // called Update or committed anything.
        _mapper.Map(dto, matrix);
        await ValidateAxesAsync(matrix, cancellationToken);

        _unitOfWork.Matrices.Update(matrix);
        await _unitOfWork.CommitAsync(cancellationToken);

        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = ResourceName,
            ResourceId = matrix.Id.ToString(),
            Payload = new { MatrixName = matrix.Name },
        }, cancellationToken);

        _logger.LogInformation("Матрица с ID: {MatrixId} успешно обновлена", matrix.Id);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Начало удаления матрицы с ID: {MatrixId}", id);

        // The bare load is enough because only the entity reference, its Id and its Name are
        // needed.
        var matrix = await _unitOfWork.Matrices.GetByIdAsync(id, cancellationToken) ??
                     throw new NotFoundException(_localizer[MatrixNotFoundKey, id]);

        _unitOfWork.Matrices.Remove(matrix);
        await _unitOfWork.CommitAsync(cancellationToken);

        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Delete,
            ActionResult = AuditOperationResult.Success,
            Resource = ResourceName,
            ResourceId = matrix.Id.ToString(),
            Payload = new { MatrixName = matrix.Name },
        }, cancellationToken);

        // Logs the requested id, which equals matrix.Id since the lookup succeeded.
        _logger.LogInformation("Матрица с ID: {MatrixId} успешно удалена", id);
    }

    public async Task<IReadOnlyList<Domain.ProcessModeling.Entities.Matrix.Matrix>> GetAllAsync(
        string? search,
        string? sortBy,
        string? sortDirection,
        CancellationToken cancellationToken)
    {
        // Search and sort arguments are passed to the repository unchanged, including nulls.
        return await _unitOfWork.Matrices.SearchAsync(search, sortBy, sortDirection, cancellationToken);
    }

    public async Task<MatrixDto> GetByIdAsync(Guid id, UserDto? user, CancellationToken cancellationToken)
    {
        var matrix = await GetEntityByIdAsync(id, cancellationToken);
        // The result maps property template ids to an availability issue, or null where there is
        // none.
        var availability = await _matrixPropertyAvailabilityService.ResolveAllAsync(matrix, user, cancellationToken);

        // The entity is mapped first; enrichment then returns a copy with Availability set on each
        // axis that has a template id.
        return EnrichWithAvailability(_mapper.Map<MatrixDto>(matrix), availability);
    }

    public async Task<MatrixGridDto> BuildGridAsync(Guid id, Guid mapId, UserDto? user, CancellationToken cancellationToken)
    {
        var matrix = await GetEntityByIdAsync(id, cancellationToken);

        var blockedReason = await _matrixPropertyAvailabilityService.DetermineBlockedReasonAsync(matrix, user, cancellationToken);
        // A blocked matrix returns an empty grid carrying only the reason, and resolution against
        // the map is skipped.
        if (blockedReason.HasValue)
        {
            return new MatrixGridDto
            {
                BlockedReason = blockedReason,
                RowValues = [],
                ColumnValues = [],
                Cells = [],
            };
        }

        // The grid is always resolved against the analytic tree, whatever tree the map has.
        var resolution = await _matrixResolutionService.ResolveAsync(matrix, mapId, TreeType.Analytic, cancellationToken);
        // The resolution is shaped into a grid here and only then mapped to the DTO.
        var grid = MatrixGridBuilder.Build(resolution);

        return _mapper.Map<MatrixGridDto>(grid);
    }

    private async Task<Domain.ProcessModeling.Entities.Matrix.Matrix> GetEntityByIdAsync(
        Guid id,
        CancellationToken cancellationToken)
    {
        var matrix = await _unitOfWork.Matrices.GetByIdWithDetailsAsync(id, cancellationToken);
        // Shared by GetByIdAsync and BuildGridAsync, which both need the detailed entity.
        return matrix ?? throw new NotFoundException(_localizer[MatrixNotFoundKey, id]);
    }

    private static MatrixDto EnrichWithAvailability(
        MatrixDto dto,
        IReadOnlyDictionary<int, PropertyAvailabilityIssue?> availability)
    {
        // Row is nullable and goes through EnrichAxisOrNull, while Column and Cell are passed
        // straight to EnrichAxis; AdditionalProperties is rebuilt as a new list with each axis
        // enriched.
        return dto with
        {
            Row = EnrichAxisOrNull(dto.Row, availability),
            Column = EnrichAxis(dto.Column, availability),
            Cell = EnrichAxis(dto.Cell, availability),
            AdditionalProperties = dto.AdditionalProperties
                .Select(axis => EnrichAxis(axis, availability))
                .ToList(),
        };
    }

    private static MatrixAxisDto? EnrichAxisOrNull(MatrixAxisDto? axis, IReadOnlyDictionary<int, PropertyAvailabilityIssue?> availability)
    {
        if (axis is null)
        {
            return null;
        }

        return EnrichAxis(axis, availability);
    }

    private static MatrixAxisDto EnrichAxis(MatrixAxisDto axis, IReadOnlyDictionary<int, PropertyAvailabilityIssue?> availability)
    {
        // An axis with no template id is returned unchanged and keeps whatever Availability it
        // already had.
        if (axis.PropertyTemplateId is not { } templateId)
        {
            return axis;
        }

        // A missing key yields null, the same as an explicit null entry. For example, with
        // availability {5: issue}, an axis with template 5 gets that issue, and one with template
        // 7 gets null.
        var issue = availability.GetValueOrDefault(templateId);
        return axis with { Availability = issue };
    }

    /// <summary>
    /// Выполняет проверки осей матрицы перед сохранением в БД.
    /// </summary>
    /// <param name="matrix">Матрица для проверки.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <exception cref="BusinessValidationException">Ошибка валидации осей матрицы.</exception>
    private async Task ValidateAxesAsync(
        Domain.ProcessModeling.Entities.Matrix.Matrix matrix, 
        CancellationToken cancellationToken)
    {
        // The ids come from every axis of the matrix via a static helper on the availability
        // service.
        var referencedTemplateIds = MatrixPropertyAvailabilityService.CollectReferencedPropertyTemplateIds(matrix);

        // Stays empty when no templates are referenced, so the database query is skipped and the
        // validator sees no multi-value templates.
        HashSet<int> multiValueTemplateIds = [];

        if (referencedTemplateIds.Count > 0)
        {
            // Only templates that accept several values come back: those marked IsMulti, dataset
            // templates with unlimited output values, or org structure templates with
            // MultiplyValues. Single-value templates are simply absent from the set.
            var referencedTemplates = await _unitOfWork.PropertyTemplates.FindAsync(
                p => referencedTemplateIds.Contains(p.Id)
                     && (p.IsMulti
                         || (p.DataSetPropertyTemplate != null && p.DataSetPropertyTemplate.UnlimitedOutputValues)
                         || (p.OrgStructureTemplate != null && p.OrgStructureTemplate.MultiplyValues)),
                cancellationToken);

            multiValueTemplateIds = referencedTemplates.Select(p => p.Id).ToHashSet();
        }

        // Several errors may be found, but only errors[0] is reported to the caller; the rest are
        // dropped.
        var errors = MatrixAxisValidator.Validate(matrix, multiValueTemplateIds);
        if (errors.Count == 0)
        {
            return;
        }

        var first = errors[0];
        // An error type with no key here throws NotSupportedException instead of a validation
        // exception.
        var key = first.ErrorType switch
        {
            MatrixAxisValidationErrorType.Required => MatrixAxisRequiredKey,
            MatrixAxisValidationErrorType.Conflict => MatrixAxisConflictKey,
            MatrixAxisValidationErrorType.MultiValueNotAllowed => MatrixAxisMultiValueNotAllowedKey,
            _ => throw new NotSupportedException($"Unhandled {nameof(MatrixAxisValidationErrorType)}: {first.ErrorType}")
        };

        // The axis name of the first error is passed as the format argument of the localized
        // message.
        throw new BusinessValidationException(_localizer[key, first.AxisName]);
    }
}
