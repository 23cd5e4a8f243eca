using System.Text.Json;
using System.Text.Json.Serialization;
using WelveLia.Application.DTOs.Common;

namespace WelveLia.Application.DTOs.Intelligence;

/// <summary>
/// Приоритет AI-сигнала. Определяет, какие модальности он может задействовать.
/// </summary>
public enum AiPriority
{
    /// <summary>Особо срочный: полноценная deep-модель, до 8 в день, строго один вызов на сигнал.</summary>
    Critical,

    /// <summary>Срочный: слабая локальная + deep вместе.</summary>
    High,

    /// <summary>Обычный: только слабая локальная модель.</summary>
    Normal,

    /// <summary>Фоновый (глиф): очередь с дебаунсом, слабая локальная модель.</summary>
    Ambient
}

/// <summary>
/// Поверхность вывода сигнала. Лимиты вычислений и поверхность -
/// отдельные измерения, фильтры поверхности не наследуют квоту вычислений.
/// </summary>
public enum AiSurface
{
    /// <summary>Лента диалога выбранной ноды. Не ограничена суточным бюджетом.</summary>
    Chat,

    /// <summary>Лента предупреждений.</summary>
    Alert,

    /// <summary>Пилюля возле формы.</summary>
    Annotation,

    /// <summary>Глиф на ноде.</summary>
    Ambient
}
