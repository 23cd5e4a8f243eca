namespace WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates
{
    /// <summary>
    /// Шаблон согласования
    /// </summary>
    public class ApprovalTemplateDto
    {
        /// <summary>
        /// Заполняется, если отдаем одну тему.
        /// Используется vDto для записи и выдачи конкретного шаблона на редактирование
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Имя шаблона
        /// </summary>
        public required string TemplateName { get; set; }

        /// <summary>
        /// Имя согласования. Дублируется в шаблон, согласование
        /// </summary>
        public required string ApprovalName { get; set; }

        /// <summary>
        /// Описание - приложение, дублируется в шаблон и согласование
        /// </summary>
        public string? ApprovalDescription { get; set; }

        /// <summary>
        /// Этапы шаблона
        /// </summary>
        public List<ApprovalStageDto>? Stages { get; set; }

        /// <summary>
        /// Публикация проекта при успешном прохождении согласования
        /// </summary>
        public bool PublishImmediately { get; set; }

        /// <summary>
        /// Запретить изменение состава согласующих во время согласования
        /// </summary>
        public required bool BanChangeApprovers { get; set; }

        /// <summary>
        /// Запретить изменение только для замов согласующих
        /// </summary>
        public bool BanChangeApproverDeputies { get; set; }

        /// <summary>
        /// Наличие ошибок в шаблоне
        /// </summary>
        public bool HasValidationError { get; set; }

        /// <summary>
        /// Id пользователя который создал
        /// </summary>
        public Guid CreatedBy { get; set; }

        /// <summary>
        /// Дата и время создания
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Id пользователя который вносил изменения
        /// </summary>
        public Guid LastModifiedBy { get; set; }

        /// <summary>
        /// Дата и время последнего изменения
        /// </summary>
        public DateTime? LastModifiedOn { get; set; }
    }
}
