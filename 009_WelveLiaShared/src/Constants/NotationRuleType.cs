using System.ComponentModel;

namespace WelveLia.Shared.Constants
{
    /// <summary>
    /// Виды правил нотации 
    /// </summary>
    public enum NotationRuleType
    {
        /// <summary>
        /// Размещение элемента
        /// </summary>
        Placement = 1,

        /// <summary>
        /// Соединение объекта с элементом
        /// </summary>
        Connection,

        /// <summary>
        /// Неименнованный элемент.
        /// </summary>
        UnnamedElement,

        /// <summary>
        /// Элемент должен иметь явное начало
        /// </summary>
        [Description("Элемент должен иметь явное начало")]
        ImplicitStart,

        /// <summary>
        /// Лишний шлюз
        /// </summary>
        SuperfluousGateway,

        /// <summary>
        /// Подписи связанных событий должны совпадать
        /// </summary>
        LinkedEventLabelConsistency,

        /// <summary>
        /// Элемент не должен быть не соединенным с другими
        /// </summary>
        IsNotConnected,

        /// <summary>
        /// Элемент должен иметь явное конец
        /// </summary>
        ImplicitEnd,

        /// <summary>
        /// Элемент должен иметь не более одного выхода без подписи
        /// </summary>
        [Description("Элемент должен иметь не более одного выхода без подписи")]
        LimitOutgoingEdgeWithoutLabel,

        /// <summary>
        /// Использовать выход элемента в несколько путей
        /// разрешено только при условии использование подписи
        /// </summary>
        MultipleOutputConnection,

        /// <summary>
        /// Ссылка на одном диаграмме должны быть уникальными
        /// </summary>
        UniqueLinkedEventLabels,

        /// <summary>
        /// Элемент должен быть подписан, либо подписан любой из его выходов
        /// </summary>
        [Description("Элемент должен быть подписан, либо подписан любой из его выходов")]
        MarkedNodeWithUnmarkedEdge,

        /// <summary>
        /// Пулы и дорожки должны быть подписаны и иметь уникальные подписи внутри одной диаграммы
        /// </summary>
        UniqueLabelOneProcess,

        /// <summary>
        /// Нужны исходящие сообщения
        /// </summary>
        RequireOutgoingMessageFlow,

        /// <summary>
        /// Нужны входящие сообщения
        /// </summary>
        RequireIncomingMessageFlow,

        /// <summary>
        /// Неявное разделение потока
        /// </summary>
        ImplicitSplitsFlow,

        /// <summary>
        /// Не объединять входящие потоки
        /// </summary>
        DoNotJoinIncomingFlows,

        /// <summary>
        /// Данный элемент не может быть размещен в элементе "Событийный подпроцесс"
        /// </summary>
        [Description("Данный элемент не может быть размещен в элементе \'Событийный подпроцесс\'")]
        EventSubProcessNotContainElement,

        /// <summary>
        /// Граничное событие должно быть определённо явно
        /// </summary>
        [Description("Граничное событие должно содержать триггер")]
        BoundaryEventMustBeExplicitlyDefined,

        /// <summary>
        /// Связанные ссылки находятся в разных пулах
        /// </summary>
        [Description("Связанные ссылки находятся в разных пулах")]
        RelatedLinksAreInDifferentPools
    }
}
