/*
 * Holds one chat comment: author, text and dates, an optional business-process link, an optional
 * coordinate box and reply data.
 */
namespace WelveLia.ViewModels
{
    public class ChatViewModel
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Username { get; set; } = null!;
        public string DisplayName { get; set; } = null!;
        public DateTime Date { get; set; }
        public string Text { get; set; } = null!;
        /// <summary>
        /// Id бизнес-процесса (если коммент к бизнес-процессу)
        /// </summary>
        public Guid ProcessId { get; set; }
        /// <summary>
        /// Версия бизнес-процесса (если коммент к бизнес-процессу)
        /// </summary>
        public int ProcessVersion { get; set; }
        public List<Guid>? ProcessIds { get; set; }
        /// <summary>
        /// All four coordinates are nullable, so a comment may carry no position at all.
        /// </summary>
        public double? StartX { get; set; }
        public double? StartY { get; set; }
        public double? EndX { get; set; }
        public double? EndY { get; set; }
        public bool IsReply { get; set; } = false;
        /// <summary>
        /// ParentId is a non-nullable Guid, so a comment that is not a reply holds Guid.Empty here
        /// unless it is set.
        /// </summary>
        public Guid ParentId { get; set; }
        public DateTime? EditDate { get; set; }
        public bool IsApprovalComment { get; set; }
        public bool IsApproverComment { get; set; }
    }
}
