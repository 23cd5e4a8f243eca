using System.Text.Json.Serialization;

namespace WelveLia.InputModels.RegulationTemplates;

/// <summary>Статус доступности свойства при чтении и перед публикацией регламента.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PropertyReferenceAvailability
{
    /// <summary>Свойство существует и пользователю разрешён просмотр.</summary>
    Available = 1,

    /// <summary>Доступ к свойству запрещён.</summary>
    NoAccess = 2,

    /// <summary>Свойство удалено.</summary>
    Deleted = 3
}
