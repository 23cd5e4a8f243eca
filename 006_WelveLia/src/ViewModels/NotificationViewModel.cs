/*
 * Carries one notification: its type, optional sender, a target identifier and value, title,
 * project, description, read state and recipient user ids.
 */
using WelveLia.Domain.Common.Enums;

namespace WelveLia.ViewModels
{
    public class NotificationViewModel
    {
        public Guid Id { get; set; }
        public NotificationType Type { get; set; }
        public string? FromUser { get; set; }
        public Guid? FromUserId { get; set; }
        public Guid Identificator { get; set; }
        public int IdentificatorValue { get; set; }
        public string Title { get; set; } = null!;
        public long ProjectId { get; set; }
        /// <summary>
        /// Defaults to the current UTC time at construction, so an unset date still records when
        /// the object was built.
        /// </summary>
        public DateTime Date { get; set; } = DateTime.UtcNow;
        public string? Description { get; set; }
        public bool IsRead { get; set; } = false;
        public List<Guid> ToUserIds { get; set; } = null!;
    }
}
