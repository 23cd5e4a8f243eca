/*
 * Request bodies for creating, editing and resolving map comments; creation may link elements by
 * id and type, give start and end coordinates, name a parent comment and carry an approval action
 * with a JSON payload.
 */
using WelveLia.Domain.ProcessModeling.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.InputModels;

public class CreateMapCommentRequest
{
    /// <summary>
    /// Text defaults to empty, so an omitted value fails Required and MinLength instead of being
    /// null.
    /// </summary>
    [Required]
    [MinLength(1)]
    [MaxLength(10000)]
    public string Text { get; set; } = string.Empty;
    public List<LinkedElementRequest> LinkedElements { get; set; }
    public double? StartX { get; set; }
    public double? StartY { get; set; }
    public double? EndX { get; set; }
    public double? EndY { get; set; }
    public Guid? ParentCommentId { get; set; }
    public ApprovalHistoryActionType? ApprovalActionType { get; set; }
    public string ApprovalActionPayloadJson { get; set; }
}

public class UpdateMapCommentRequest
{
    [Required]
    [MinLength(1)]
    [MaxLength(10000)]
    public string Text { get; set; } = string.Empty;
}

public class ResolveMapCommentRequest
{
    public bool IsResolved { get; set; }
}

public record LinkedElementRequest
{
    public Guid ElementId { get; init; }
    public CommentElementType ElementType { get; init; }
}
