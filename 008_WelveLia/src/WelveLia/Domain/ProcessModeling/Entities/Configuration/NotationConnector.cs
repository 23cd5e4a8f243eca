using WelveLia.Shared.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

public class NotationConnector
{
    /// <summary>
    /// Id is generated on construction, and its protected init keeps outside code from replacing
    /// it.
    /// </summary>
    public Guid Id { get; protected init; } = Guid.NewGuid();
    /// <summary>
    /// Title, ConnectionType and Style are required, so every object initializer must supply them.
    /// </summary>
    public int NotationId { get; init; }

    /// <summary>
    /// Связывающий элемент нотации
    /// </summary>
    public Notation Notation { get; init; }

    /// <summary>
    /// Название типа связи
    /// </summary>
    public required string Title { get; init; }
    /// <summary>
    /// Порядок в списке
    /// </summary>
    public uint Order { get; init; }

    /// <summary>
    /// Тип связи
    /// </summary>
    public required ConnectionType ConnectionType { get; init; }

    /// <summary>
    /// Определяет доступные свойства для шаблона этой связи
    /// </summary>
    public List<PropertyTemplate> PropertyTemplates { get; init; } = [];

    /// <summary>
    /// Стиль отображения связи
    /// </summary>
    public required NotationConnectorStyle Style { get; init; }
}
