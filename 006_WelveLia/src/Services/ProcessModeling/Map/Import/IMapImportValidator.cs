/*
 * Validates map imports in two forms: a whole PSImportModel checked within a MapImportContext, and
 * an ExportMap's properties checked against a PmmCore Configuration.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Application.DTOs.ProcessModeling.Validation;
using WelveLia.PmmCore;
using WelveLia.PmmCore.Schema;

namespace WelveLia.Services.ProcessModeling.Map.Import;

public interface IMapImportValidator : IScopedService
{
    Task<MapImportValidationResult> Validate(
        MapImportContext context,
        PSImportModel importModel,
        CancellationToken cancelToken);

    Task<PropertyValidationResultDto> ValidateProperties(
        ExportMap map,
        Configuration config,
        CancellationToken cancelToken);
}
