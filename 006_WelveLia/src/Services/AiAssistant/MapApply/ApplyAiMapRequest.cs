namespace WelveLia.Services.AiAssistant.MapApply;

/// <summary>
/// Пакет, подтверждённый пользователем: вершины и дуги от LLM. <see cref="ExpectedVersion"/> — версия карты,
/// от которой строился пакет (<c>null</c> — без проверки).
/// </summary>
public sealed record ApplyAiMapRequest
{
    public IReadOnlyList<AiMapNodeInput> Nodes { get; init; } = [];

    public IReadOnlyList<AiMapConnectorInput> Connectors { get; init; } = [];

    public long? ExpectedVersion { get; init; }

    public Guid? SessionId { get; init; }

    public Guid? MessageId { get; init; }
}

/// <summary>Вершина — входной контракт; <see cref="Id"/> и <see cref="ParentId"/> — id из пакета, не id карты.</summary>
public sealed record AiMapNodeInput
{
    public required string Id { get; init; }

    public required string Type { get; init; }

    public string? Label { get; init; }

    public string? ParentId { get; init; }

    public double X { get; init; }

    public double Y { get; init; }

    public double Width { get; init; }

    public double Height { get; init; }
}
