using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.ViewModels.Map.Export;

/// <param name="ExportChildMap">
/// Если true, то к экспорту добавятся все карты всех вложенных узлов (вложенные карты)
/// </param>
/// <param name="ExportComments">Экспортировать комментарии.</param>
/// <param name="ExportOssProps">Экспортировать свойства из оргструктуры.</param>
/// <param name="SelectedNodeIds">
/// Если не пустой, экспортирует только выбранные узлы и их вложенные карты
/// (если ExportChildMap = true). Если пустой - экспортирует все карты.
/// </param>
public readonly record struct MapExportRequest : IResourceRequest
{
    /// <summary>
    /// This explicit constructor lets the SelectedNodeIds initializer run.
    /// default(MapExportRequest) skips it and leaves SelectedNodeIds null.
    /// </summary>
    public MapExportRequest()
    {
    }

    [Required]
    public required Guid MapId { get; init; }

    [Required]
    public required Guid BranchId { get; init; }

    public bool ExportChildMap { get; init; }

    public bool ExportComments { get; init; }

    [Required]
    public bool ExportOssProps { get; init; }

    public IReadOnlyCollection<Guid> SelectedNodeIds { get; init; } = [];

    [Required]
    public required Guid JobId { get; init; }

    public string? FileName { get; init; }

    /// <summary>
    /// The id is the map alone, so requests that differ only in branch, job or node selection
    /// return the same id.
    /// </summary>
    public string GetResourceId() => MapId.ToString();
}
