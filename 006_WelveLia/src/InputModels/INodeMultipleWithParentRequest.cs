/*
 * Describes a node as a tree: each instance carries its id, version, optional parent id and
 * version, text, number, time, approval status and dates, level, position and notation element,
 * and Children holds nested instances of the same type. IsAllowToRead is excluded from JSON, so it
 * is set only in code.
 */
using WelveLia.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelveLia.InputModels;

public class INodeMultipleWithParentRequest
{
    public Guid Id { get; set; }
    public int Version { get; set; }
    public Guid? ParentId { get; set; }
    public int? ParentVersion { get; set; }
    public string Text { get; set; }
    public string Number { get; set; }
    public int Time { get; set; }
    public bool IsForceNumber { get; set; }
    public ApprovalState Status { get; set; }
    public DateTime? ApproveDate { get; set; }
    public int Level { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public int? NotationElementId { get; set; }
    /// <summary>
    /// Init-only, unlike the other properties, so it can be set only while the object is created.
    /// </summary>
    public string NotationElementName { get; init; }
    public DateTime? PublishDate { get; set; }
    public List<INodeMultipleWithParentRequest> Children { get; set; }

    /// <summary>
    /// Is user has access to read
    /// </summary>
    [JsonIgnore]
    public bool IsAllowToRead { get; set; }
}
