/*
 * Shapes a map comment for the client with author details, text, an optional coordinate box,
 * resolution state, an optional approval action, linked diagram elements and nested replies.
 * Replies hold the same type, so a thread forms a tree, while ParentCommentId points back up.
 * Strings, lists and the roles array start empty rather than null.
 */
using WelveLia.Domain.ProcessModeling.Enums;
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels
{
    public class MapCommentViewModel
    {
        public Guid Id { get; set; }
        public Guid MapId { get; set; }
        public Guid CreatedOnBranchId { get; set; }
        public Guid AuthorUserId { get; set; }
        /// <summary>Не используется на фронте — отображения зашиты в UI.</summary>
        [JsonIgnore]
        public CommentSection Section { get; set; }
        public string AuthorUserName { get; set; } = string.Empty;
        public string AuthorDisplayName { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public double? StartX { get; set; }
        public double? StartY { get; set; }
        public double? EndX { get; set; }
        public double? EndY { get; set; }
        public Guid? ParentCommentId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? EditedAt { get; set; }
        public bool IsResolved { get; set; }
        public Guid? ResolvedByUserId { get; set; }
        public DateTime? ResolvedAt { get; set; }
        public ApprovalHistoryActionType? ApprovalActionType { get; set; }
        /// <summary>
        /// Typed as object, so its serialized shape depends on whatever value is assigned at
        /// runtime.
        /// </summary>
        public object? ApprovalActionPayload { get; set; }
        public List<LinkedElementViewModel> LinkedElements { get; set; } = new();
        public string[] AuthorRoles { get; set; } = Array.Empty<string>();
        // Ответы и реплаи
        public List<MapCommentViewModel> Replies { get; set; } = new();
    }

    /// <summary>
    /// ElementExists records whether the referenced element still exists, so a link can be kept for
    /// a removed element.
    /// </summary>
    public record LinkedElementViewModel
    {
        public Guid ElementId { get; init; }
        public CommentElementType ElementType { get; init; }
        public bool ElementExists { get; init; }
    }
}
