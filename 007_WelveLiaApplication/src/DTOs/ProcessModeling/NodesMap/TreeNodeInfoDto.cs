/*
 * Mutable class holding one tree node's version, parent link, approval state and process, number,
 * text, time, notation element, publish and creation data, position and cost.
 */
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.NodesMap;

public class TreeNodeInfoDto
{
    public Guid Id { get; set; }
    public int Version { get; set; }
    public Guid? ParentId { get; set; }
    public int? ParentVersion { get; set; }
    public ApprovalState Status { get; set; }
    public DateTime? ApproveDate { get; set; }
    public ApprovalProcessLiteDto? ApprovalProcess { get; set; }
    /// <summary>
    /// Number and Text are non-nullable strings with no initializer, so they stay null until a
    /// caller assigns them.
    /// </summary>
    public string Number { get; set; }
    public string Text { get; set; }
    public int Time { get; set; }
    public bool IsForceNumber { get; set; }
    public int? NotationElementId { get; set; }
    public DateTime? PublishDate { get; set; }
    public DateTime CreatedOn { get; set; }
    public Guid CreatedBy { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Cost { get; set; }
}
