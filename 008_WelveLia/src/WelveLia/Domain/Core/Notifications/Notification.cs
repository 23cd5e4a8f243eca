/*
 * Notification entity with a type, an optional sender, a referenced entity id, and a title and
 * text. Its timestamp defaults to the UTC time of creation. It also holds optional lists of
 * recipient user ids and of the users who have read it.
 */
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Domain.Core.Notifications
{
    public class Notification
    {
        [Key]
        public Guid Id { get; set; }
        [Required]
        public NotificationType Type { get; set; }
        public Guid? FromUserId { get; set; }

        /// <summary>
        /// Id of Nexus entity or Task Recorder entity
        /// </summary>
        public Guid Identificator { get; set; }

        public int IdentificatorValue { get; set; }

        public string? Title { get; set; }
        public string? Description { get; set; }
        public DateTime Date { get; set; } = DateTime.UtcNow;
        public List<Guid>? ToUsers { get; set; }
        public List<Guid>? ReadBy { get; set;  }

    }
}
