/*
 * Reduced tree node shape: Guid, version, nullable parent id and version, text, number, approval
 * status and optional approve date, plus read and edit permission flags and an optional notation
 * element id.
 */
using System;
using WelveLia.Shared.Enums;

namespace WelveLia.ViewModels;

public class TreeNodeSimpleViewModel
{
    public Guid Id { get; set; }

    public int Version { get; set; }

    public Guid? ParentId { get; set; }

    public int? ParentVersion { get; set; }

    public string Text { get; set; }

    public bool IsAllowToRead { get; set; }

    public bool IsAllowToEdit { get; set; }

    public string Number { get; set; }

    public ApprovalState Status { get; set; }

    public int? NotationElementId { get; set; }

    public DateTime? ApproveDate { get; set; }
}
