using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.ProcessModeling.Events;

namespace WelveLia.Domain.ProcessModeling.Entities.Map;

public class MapComment
{
  [Key] public Guid Id { get; set; }

  public Guid MapId { get; set; }
  public Guid CreatedOnBranchId { get; set; }
  public Guid AuthorUserId { get; set; }

  /// <summary>
  /// Точка начала пино комментария, если не указана то коомент в обрасти CommentsCoordinates
  /// </summary>
  public double? StartX { get; set; }
  
  /// <summary>
  /// Точка начала пино комментария, если не указана то коомент в обрасти CommentsCoordinates
  /// </summary>
  public double? StartY { get; set; }
  
  /// <summary>
  /// Точка конца хвоста комментария ,если не указана то коомент в обрасти CommentsCoordinates
  /// </summary>
  public double? EndX { get; set; }
  /// <summary>
  /// End of the comment tail on Y; if it is not set, the comment sits in the CommentsCoordinates
  /// area.
  /// </summary>
  public double? EndY { get; set; }

  /// <summary>
  /// ID комментария, ответ на который ты пишешь сейчас
  /// </summary>
  public Guid? ParentCommentId { get; set; }

  /// <summary>
  /// Дата создания
  /// </summary>
  public DateTime CreatedAt { get; set; }
  
  /// <summary>
  /// Дата редактирования пустая изначально
  /// </summary>
  public DateTime? EditedAt { get; set; }

  /// <summary>
  /// Defaults to empty, so it is never null on a new comment; it is capped at 10,000 characters.
  /// </summary>
  [MaxLength(10_000)] public string Text { get; set; } = string.Empty;

  public CommentSection Section { get; set; }
  public CommentAuthorRole AuthorRoles { get; set; }
  public bool IsResolved { get; set; }
  public Guid? ResolvedByUserId { get; set; }
  public DateTime? ResolvedAt { get; set; }

  // --- поля из approval flow ---
  public ApprovalHistoryActionType? ApprovalActionType { get; set; }

  /// <summary>
  /// JSON-доп. данные действия согласования (model/layout/duration и т.д.)
  /// </summary>
  public string? ApprovalActionPayloadJson { get; set; }

  public List<CommentLinkedElement> LinkedElements { get; set; } =
    [];


  /// <summary>
  /// Null for top-level comments, where ParentCommentId is null.
  /// </summary>
  public virtual MapComment ParentComment { get; set; }

  public virtual ICollection<MapComment> Replies { get; set; } = [];

  public virtual Map Map { get; set; }

  /// <summary>
  /// null! only quiets the nullability warning; EF Core fills it on load from CreatedOnBranchId.
  /// </summary>
  public virtual BranchInfoEntity CreatedOnBranch { get; set; } = null!;
}
