/*
 * Stores a user's text entry against a process and process version, optionally tied to node and
 * connector ids and placed by start and end coordinates; replies point to another entry through
 * ParentId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.ProcessModeling.Entities.Map;

public class Chat
{
    /// <summary>
    /// The DataAnnotations Key attribute makes Id the primary key.
    /// </summary>
    [Key]
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public DateTime Date { get; set; }
    public string Text { get; set; }
    public Guid ProcessId { get; set; }
    public int ProcessVersion { get; set; }
    public List<Guid> ToNodeIds { get; set; }
    public List<Guid> ToConnectorsIds { get; set; }
    public double? StartX { get; set; }
    public double? StartY { get; set; }
    public double? EndX { get; set; }
    public double? EndY { get; set; }
    public bool IsReply { get; set; }
    /// <summary>
    /// ParentId is a non-nullable Guid, so it always holds a value, even when IsReply is false.
    /// </summary>
    public Guid ParentId { get; set; }
    public DateTime? EditDate { get; set; }
    public bool IsApprovalComment { get; set; }
    public bool IsApproverComment { get; set; }
}
