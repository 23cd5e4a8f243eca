namespace WelveLia.Shared.Enums;

/// <summary>
/// Тип связи.
/// </summary>
public enum ConnectionType
{
    /// <summary>
    /// Обычная связь.
    /// </summary>
    Default = 0,

    /// <summary>
    /// Ассоциация.
    /// </summary>
    Association = 1,

    /// <summary>
    /// Поток сообщений.
    /// </summary>
    MessageFlow = 2,

    /// <summary>
    /// Поток по умолчанию.
    /// </summary>
    DefaultSequenceFlow = 3,

    /// <summary>
    /// Условный поток.
    /// </summary>
    ConditionalSequenceFlow = 4,

    /// <summary>
    /// Ссылка на хранилище данных.
    /// </summary>
    DataStoreReference = 5,

    /// <summary>
    /// Инициирующий поток сообщений с декоратором.
    /// </summary>
    InitiatingMessageFlowWithDecorator = 6,

    /// <summary>
    /// Неинициирующий поток сообщений с декоратором.
    /// </summary>
    NonInitiatingMessageFlowWithDecorator = 7,

    /// <summary>
    /// Связь-шампур.
    /// </summary>
    Skewer = 8,

    /// <summary>
    /// Ассоциация
    /// </summary>
    ArchimateAssociation = 9,

    /// <summary>
    /// Композиция.
    /// </summary>
    Composition = 10,

    /// <summary>
    /// Агрегация.
    /// </summary>
    Aggregation = 11,

    /// <summary>
    /// Назначение.
    /// </summary>
    Assignment = 12,

    /// <summary>
    /// Реализация.
    /// </summary>
    Realization = 13,

    /// <summary>
    /// Обслуживание.
    /// </summary>
    Serving = 14,

    /// <summary>
    /// Доступ.
    /// </summary>
    Access = 15,

    /// <summary>
    /// Влияние.
    /// </summary>
    Influence = 16,

    /// <summary>
    /// Триггерная связь.
    /// </summary>
    Triggering = 17,

    /// <summary>
    /// Поток.
    /// </summary>
    Flow = 18,

    /// <summary>
    /// Специализация.
    /// </summary>
    Specialization = 19,

    /// <summary>
    /// UML-ассоциация.
    /// </summary>
    UmlAssociation = 20,

    /// <summary>
    /// Коммуникационный путь.
    /// </summary>
    CommunicationPath = 21,

    /// <summary>
    /// Обобщение.
    /// </summary>
    Generalization = 22,

    /// <summary>
    /// UML-реализация.
    /// </summary>
    UmlRealization = 23,

    /// <summary>
    /// Зависимость.
    /// </summary>
    Dependency = 24,

    /// <summary>
    /// Развертывание.
    /// </summary>
    Deployment = 25,

    /// <summary>
    /// Манифестация.
    /// </summary>
    Manifestation = 26,

    /// <summary>
    /// Делегирование.
    /// </summary>
    Delegate = 27,

    /// <summary>
    /// Сборка.
    /// </summary>
    Assembled = 28,

    /// <summary>
    /// Прямой поток.
    /// </summary>
    StraightFlow = 29,

    /// <summary>
    /// Поток от большего элемента к меньшему.
    /// </summary>
    FromBiggerToSmaller = 30,

    /// <summary>
    /// Поток от меньшего элемента к большему.
    /// </summary>
    FromSmallerToBigger = 31
}
