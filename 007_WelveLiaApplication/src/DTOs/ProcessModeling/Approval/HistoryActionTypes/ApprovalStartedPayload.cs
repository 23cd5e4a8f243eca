namespace WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes
{
    /// <summary>
    /// Пейлоуд начала согласования
    /// </summary>
    /// <param name="templateName">Имя шаблона</param>
    /// <param name="isEdited">Шаблон был отредактирован при запуске</param>
    public class ApprovalStartedPayload(string templateName, bool isEdited = false) : HistoryActionPayload
    {
        /// <summary>
        /// Имя шаблона
        /// </summary>
        public string TemplateName { get; set; } = templateName;
        /// <summary>
        /// Шаблон был отредактирован при запуске
        /// </summary>
        public bool IsEdited { get; set; } = isEdited;
    }
}
