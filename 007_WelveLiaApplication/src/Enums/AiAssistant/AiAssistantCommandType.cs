using System.ComponentModel;

namespace WelveLia.Application.Enums.AiAssistant;

/// <summary>
/// Тип команды ИИ-ассистента.
/// </summary>
public enum AiAssistantCommandType
{
    /// <summary>
    /// Сгенерировать пространство.
    /// </summary>
    [Description("generate-space")]
    GenerateSpace = 1,

    /// <summary>
    /// Преобразовать регламенты.
    /// </summary>
    [Description("transform-regulations")]
    TransformRegulations = 2
}
