namespace WelveLia.ViewModels.Map.Import;

/// <summary>
/// Ошибка валидации карты
/// </summary>
/// <param name="MapId">ID карты</param>
/// <param name="MapName">Название карты</param>
/// <param name="ErrorType">Тип ошибки</param>
/// <param name="ErrorMessage">Сообщение об ошибке</param>
/// <param name="IsCritical">Критичная ошибка (блокирует импорт)</param>
public record MapValidationError(
    string MapId,
    string MapName,
    string ErrorType,
    string ErrorMessage,
    bool IsCritical = true);
