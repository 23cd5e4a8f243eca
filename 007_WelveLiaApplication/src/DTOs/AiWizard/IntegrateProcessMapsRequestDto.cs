using System.ComponentModel.DataAnnotations;

namespace WelveLia.Application.DTOs.AiWizard;

/// <summary>
/// Запрос на интеграцию результатов декомпозиции процессов в систему
/// </summary>
public sealed record IntegrateProcessMapsRequestDto
{
    /// <summary>
    /// Список создаваемых карт и привязок (атомарная интеграция)
    /// </summary>
    [Required]
    [MinLength(1)]
    public required List<ProcessMapIntegrationItemDto> IntegrationItems { get; init; }

    /// <summary>
    /// Создавать как черновик (не сохранять в БД)
    /// </summary>
    public bool CreateAsDraft { get; init; } = true;

    /// <summary>
    /// Опции интеграции
    /// </summary>
    public IntegrationOptionsDto? Options { get; init; }
}

/// <summary>
/// Элемент интеграции для ИИ-декомпозиции
/// </summary>
public sealed record ProcessMapIntegrationItemDto
{
    /// <summary>
    /// Родительская карта (null для корневой карты)
    /// </summary>
    public Guid? ParentMapId { get; init; }

    /// <summary>
    /// Родительский узел для привязки подпроцесса
    /// </summary>
    public Guid? ParentBranchId { get; init; }

    /// <summary>
    /// Узел для привязки подпроцесса
    /// </summary>
    public Guid? AttachToNodeId { get; init; }

    /// <summary>
    /// Данные создаваемой карты
    /// </summary>
    [Required]
    public required NewMapDataDto MapData { get; init; }
}
