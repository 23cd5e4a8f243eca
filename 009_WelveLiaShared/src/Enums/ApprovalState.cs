using System.ComponentModel;

namespace WelveLia.Shared.Enums
{
    /// <summary>
    /// Explicit numbers 0 to 10 keep each state's value fixed if members are reordered. New is 0,
    /// the default for an unset field. Description attributes carry the display text.
    /// </summary>
    public enum ApprovalState
    {
        [Description("Новый")]
        New = 0,         // Новый
        [Description("Черновик")]
        Draft = 1,       // Черновик
        [Description("Согласование")]
        Approval = 2,    // Согласование
        [Description("Редактирование")]
        InEditing = 3,   // Редактирование
        [Description("Требует доработки")]
        NeedsRevision = 4, // Требует доработки
        [Description("Готов к публикации")]
        ReadyForPublication = 5, // Готов к публикации
        [Description("Публикация")]
        Publication = 6, // Публикация
        [Description("Опубликован")]
        Published = 7,   // Опубликован
        [Description("Запланированная публикация")]
        ScheduledPublication = 8, // Запланированная публикация
        [Description("Отменён")]
        Cancelled = 9,   // Отменён
        [Description("Просрочен")]
        Overdue = 10,    // Просрочен

        // Names the approval state machine and the services use for the states above. Enum
        // ToString picks one name of a value by binary search; in this order it is the one above.
        Approvement = Approval,
        InReview = Approval,
        Scheduled = ScheduledPublication,
        Revision = NeedsRevision,
        Refining = InEditing,
        Edition = InEditing,
        Approved = ReadyForPublication,
        Created = New,
        [Description("Приостановлен")]
        Paused = 11
    }
}
