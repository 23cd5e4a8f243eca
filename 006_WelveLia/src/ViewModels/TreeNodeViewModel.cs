/*
 * Full tree node shape combining identity (Guid, version, nullable parent id and version), display
 * fields, cost and headcount figures, approval and publication data, version history, per-node
 * permission and state flags, notation references, coordinates and space. All members are public
 * mutable properties with no initializers, so lists and strings stay null and numbers stay zero
 * until assigned.
 */
using System;
using System.Collections.Generic;
using WelveLia.Shared.Enums;

namespace WelveLia.ViewModels;

public class TreeNodeViewModel
{
    public Guid Id { get; set; }

    public int Version { get; set; }

    public Guid? ParentId { get; set; }

    public int? ParentVersion { get; set; }

    public string Text { get; set; }

    public string Number { get; set; }

    public bool IsForceNumber { get; set; }

    public string Type { get; set; }

    /// <summary>
    /// Each cost figure has a plain and a Full variant, held as separate properties that this class
    /// neither links nor computes.
    /// </summary>
    public double TotalCost { get; set; }

    public double AllocationCost { get; set; }

    public double AdditionalCost { get; set; }

    public double SubprocessesCost { get; set; }

    public double TotalCostFull { get; set; }

    public double AllocationCostFull { get; set; }

    public double AdditionalCostFull { get; set; }

    public double OtherCost { get; set; }

    public double OtherCostFull { get; set; }

    public double SubprocessesCostFull { get; set; }

    public string DepKey { get; set; }

    public double PeopleCount { get; set; }

    public double PeopleCountFull { get; set; }

    public ApprovalState Status { get; set; }

    public DateTime? ApproveDate { get; set; }

    public string CreatedOn { get; set; }

    /// <summary>
    /// Versions reuses TreeNodeVersionViewModel entries and is null unless assigned.
    /// </summary>
    public List<TreeNodeVersionViewModel> Versions { get; set; }

    public bool IsAllowToCommit { get; set; }

    public bool IsAllowToPublish { get; set; }

    public bool IsDraftParent { get; set; }

    public bool IsAllowToEdit { get; set; }

    public bool IsAllowToRead { get; set; }

    public bool IsAllowToRemove { get; set; }

    public bool IsAllowToEditInside { get; set; }

    public bool IsEditing { get; set; }

    public bool IsFavorite { get; set; }

    public bool IsArchive { get; set; }

    /// <summary>
    /// EditingBy holds Guids rather than names, and this class does not tie its contents to
    /// IsEditing.
    /// </summary>
    public List<Guid> EditingBy { get; set; }

    public int? NotationId { get; set; }

    public int? ChildNotationId { get; set; }

    public int Level { get; set; }

    public DateTime? PublishDate { get; set; }

    public int Time { get; set; }

    /// <summary>
    /// AllocationItems is typed List&lt;object&gt;, so each element is serialized by its runtime
    /// type.
    /// </summary>
    public List<object> AllocationItems { get; set; }

    public bool HasLinks { get; set; }

    public double X { get; set; }

    public double Y { get; set; }

    public int? NotationElementId { get; set; }

    public bool HasChilds { get; set; }

    public Guid? SpaceId { get; set; }
}
