using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using WelveLia.PmmCore;
using WelveLia.PmmCore.Schema;
using WelveLia.Shared.Extensions;
using Swashbuckle.AspNetCore.Annotations;

namespace WelveLia.ViewModels.Map.Import;

/// <summary>
/// Данные для импорта карты
/// </summary>
public class ImportMapModel
{
    /// <summary>
    /// Настройки импорта
    /// </summary>
    [JsonPropertyName("settings")]
    [Required]
    public ImportSettingsViewModel Settings { get; set; }

    /// <summary>
    /// Данные - список карт
    /// </summary>
    [JsonPropertyName("data")]
    [Required]
    public PSImportModel Data { get; set; }
}

/// <summary>
/// Request for importing maps from JSON into a branch of a map. Maps starts as an empty list, so a
/// body without it still gives a list rather than null.
/// </summary>
public class ImportMapFromJsonDto
{
    /// <summary>
    /// Identifier of the map that receives the import.
    /// </summary>
    [SwaggerSchema("ИД карты, в которую происходит импорта")]
    public Guid MapId { get; init; }
    
    /// <summary>
    /// Ветка карты
    /// </summary>
    [SwaggerSchema("Ветка карты, в которую происходит импорт")]
    public Guid BranchId { get; init; }
    
    /// <summary>
    /// Карты
    /// </summary>
    [SwaggerSchema("Список импортируемых карт")]
    public List<ExportMap> Maps { get; init; } = new();
}

/// <summary>
/// Результат импорта карт с информацией об ошибках и предупреждениях
/// </summary>
/// <param name="CreationId"> Идентификатор записи в БД, для скачивания результата </param>
/// <param name="IsProcessNumbersRecalculated"> Признак того, что нумерация процессов была пересчитана </param>
/// <param name="PropertyWarnings"> Предупреждения по свойствам процедур на основании ошибок при парсинге ячеек в экселе </param>
/// <param name="ImportWarnings">
/// Предупреждения по самому импорту. Объекты и их ошибки, которые обнаружились в процессе проверки
/// </param>
public record ImportResultDto(
    Guid CreationId,
    bool IsProcessNumbersRecalculated,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PropertyWarnings? PropertyWarnings = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ImportWarnings? ImportWarnings = null)
{
    /// <summary>
    /// Флаг наличия предупреждений о пропущенной загрузке данных
    /// </summary>
    public bool HasWarnings => 
        PropertyWarnings?.SkippedCellKeyIds.Count > 0 ||
        ImportWarnings?.SkippedMaps.Count > 0;
}

/// <summary>
/// Предупреждения о проблемах при импорте свойств
/// </summary>
/// <param name="SkippedCellKeyIds">
/// Идентификаторы ячеек с ошибками приведения типов, которые были пропущены.
/// По идентификаторам ячеек можно получить информацию исходя из запроса GetPropertyByIdAndDateQuery
/// </param>
public record PropertyWarnings(IReadOnlyCollection<Guid> SkippedCellKeyIds);

/// <summary>
/// Warnings about the import itself. Only SkippedMaps feeds ImportResultDto.HasWarnings, so
/// validation errors alone leave it false. SkippedMaps must not be null when an instance is passed
/// to ImportResultDto, or HasWarnings throws.
/// </summary>
public record ImportWarnings(List<string> SkippedMaps, List<MapValidationError> ValidationErrors);
