namespace WelveLia.Domain.ProcessModeling.Enums
{
    /// <summary>
    /// InitiatingMessage is 0, so a connector with no marker set reads as an initiating message.
    /// </summary>
    public enum ConnectorMarkerType
    {
        /// <summary>
        /// Исходящее сообщение, отправляемое начинающим взаимодействие процессом другому процессу
        /// </summary>
        InitiatingMessage = 0,
        /// <summary>
        /// Сообщение, отправляемое процессом в ответ на сообщение, полученное от другого процесса по исходящему сообщению
        /// </summary>
        ReplyMessage = 1,
        MessageInitiating = InitiatingMessage,
        MessageReply = ReplyMessage
    }
}
