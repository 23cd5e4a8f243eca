using WelveLia.Domain.Core.Identity.Enums;

namespace WelveLia.DTOs.Core.Identity.UserConnector;

/// <summary>
/// Объект данных соединения с пользователем.
/// </summary>
public record class UserConnectorDTO(
    int Id,
    string Name,
    string Description,
    bool IsEnabled,
    UserConnectorType Type);
