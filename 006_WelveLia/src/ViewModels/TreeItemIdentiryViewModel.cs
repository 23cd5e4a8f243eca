/*
 * Describes a tree item by Guid and version, with nullable parent id and version, a number and
 * force-number flag, approval status, text, nullable notation ids, a nullable space, X and Y
 * coordinates and a level.
 */
using System;
using WelveLia.Shared.Enums;

namespace WelveLia.ViewModels;

public class TreeItemIdentiryViewModel
{
    public Guid Id { get; set; }

    public int Version { get; set; }

    public Guid? ParentId { get; set; }

    public int? ParentVersion { get; set; }

    public string Number { get; set; }

    public bool IsForceNumber { get; set; }

    public ApprovalState Status { get; set; }

    public string Text { get; set; }

    public int? NotationId { get; set; }

    public int? ChildNotationId { get; set; }

    public int? NotationElementId { get; set; }

    public Guid? SpaceId { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public int Level { get; set; }
}
