namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes
{
    /// <summary>
    /// Пейлоуд запланированной публикации
    /// </summary>
    /// <param name="publishDate">Дата публикации</param>
    public class PublishedScheduledPayload(DateTime publishDate) : HistoryActionPayload
    {
        /// <summary>
        /// Дата публикации
        /// </summary>
        public DateTime PublishDate { get; init; } = publishDate;
    }


    /// <summary>
    /// Пейлоуд отмены запланированной публикации проекта
    /// </summary>
    public class PublishScheduleCancelledPayload : HistoryActionPayload
    {
    }
}
