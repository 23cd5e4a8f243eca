using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Projections.Models;

/// <summary>
/// EntityFramework entity to store current version of Map;
/// </summary>
public class MapProjection : IConcurrencyVersion
{
    /// <summary>
    /// Projection identifier (not unique), you can find a specific version by its Id;
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Map identifier. It is globally unique and Projection has the one for the same Map-Aggregate only;
    /// </summary>
    public Guid MapId { get; set; }

    /// <summary>
    /// Branch ID where the latest version of the Map entity is stored;
    /// </summary>
    public Guid BranchId { get; set; }

    /// <summary>
    /// Notation element (without its inner name);
    /// </summary>
    public string Notation { get; set; }

    /// <summary>
    /// Notation level (Process tree specific value);
    /// </summary>
    public int Level { get; set; }

    /// <summary>
    /// Version of Aggregate Root, which was last used to create/update the projection;
    /// </summary>
    public long Version { get; set; }

    /// <summary>
    /// Version of countable database entity, which is used by EntityFramework for operative locking;
    /// </summary>
    public long ConcurrencyVersion { get; set; }

    /// <summary>
    /// Sign, that the current object of map is deleted or not;
    /// </summary>
    public bool IsDeleted { get; set; }

    /// <summary>
    /// Date of the last Aggregate update (without any Loading performance cost)
    /// </summary>
    public DateTimeOffset LastUpdatedAt { get; set; }

    /// <summary>
    /// Each list is held in a single PostgreSQL jsonb column, so nodes, connectors and callouts are
    /// read and written whole with this row rather than as separate tables.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public List<MapNodeDto> Nodes { get; set; } = new();

    [Column(TypeName = "jsonb")]
    public List<MapConnectorDto> Connectors { get; set; } = new();

    /// <summary>
    /// A new projection starts with empty lists, so it serializes as empty arrays rather than null.
    /// </summary>
    [Column(TypeName = "jsonb")]
    public List<MapCalloutDto> Callouts { get; set; } = new();
}
