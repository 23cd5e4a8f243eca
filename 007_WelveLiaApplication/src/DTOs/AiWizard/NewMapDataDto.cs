using System.ComponentModel.DataAnnotations;

namespace WelveLia.Application.DTOs.AiWizard;

/// <summary>
/// Полная команда создания карты со всем содержимым (узлами и связями).
/// </summary>
public sealed record NewMapDataDto
{
    /// <summary>
    /// Title must be 1 to 255 characters, and [Required] also rejects whitespace-only text.
    /// </summary>
    [Required]
    [StringLength(255, MinimumLength = 1)]
    public required string Title { get; init; }

    [Required]
    public required string Notation { get; init; }

    public byte? Level { get; init; }

    /// <summary>
    /// At least one node is needed, while Connectors may be null.
    /// </summary>
    [Required]
    [MinLength(1)]
    public required List<AddNodeCommandDto> Nodes { get; init; }

    public List<AddConnectorCommandDto>? Connectors { get; init; }
}
