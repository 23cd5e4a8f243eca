namespace WelveLia.AI.Services.Identity.Dto;

/// <summary>
/// Кандидат-конфликт: Employee, привязанные к НЕСКОЛЬКИМ Users.
/// </summary>
/// <param name="LinkId">Id строки связки.</param>
/// <param name="UserId">Id Keycloak.</param>
/// <param name="UserDisplayName">Отображаемое имя Keycloak-пользователя.</param>
/// <param name="EmployeeRowId">RowId сотрудника.</param>
/// <param name="DisplayName">Полное имя сотрудника.</param>
/// <param name="Email">Рабочий email сотрудника.</param>
/// <param name="Department">Подразделение.</param>
/// <param name="Position">Должность.</param>
/// <param name="Confidence">Оценка связи.</param>
public sealed record ConflictCandidate(
    Guid LinkId,
    Guid UserId,
    string UserDisplayName,
    string EmployeeRowId,
    string? DisplayName,
    string? Email,
    string? Department,
    string? Position,
    float Confidence);
