/*
 * Base for map hierarchy projections that store each map's position as a PostgreSQL ltree path
 * made of map-id labels. Instances come from CreateRoot, which gives a one-label path, or from
 * CreateWithParent, which appends the map id to the parent's path. Both factories start the
 * instance in Draft and stamp LastUpdatedAt. SetPath and Move rewrite Path later. UpdateFromMap
 * and UpdateApprovalStatus refresh the copied map fields and status, and each resets
 * LastUpdatedAt.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Shared.Enums;
using System.Text.Json.Serialization;

namespace WelveLia.Domain.ProcessModeling.Entities.Map.Projections;

public abstract class BaseHierarchy
{
    protected BaseHierarchy() { }

    public Guid MapId { get; set; }
    public Map? Map { get; set; }

    /// <summary>
    /// Appends MapId to the given parent path, so MapId must be set before the call.
    /// </summary>
    public void SetPath(LTree parentPath)
    {
        Path = parentPath.Concat(MapId);
    }
    public void SetPath()
    {
        // A root path is built only from a set MapId; Guid.Empty throws.
        if(MapId == Guid.Empty)
        {
            throw new Exception("Map id is empty");
        }
        Path = new LTree(MapId.ToLTreeLabel());
    }
    public void Move(LTree targetPath)
    {
        // The target must contain MapId somewhere among its labels, not necessarily last. Only
        // this instance's Path is replaced, with a new LTree built from the target's text.
        var targetGuids = targetPath.SplitIntoGuid();
        if (!targetGuids.Contains(MapId))
        {
            throw new InvalidOperationException(
                $"Cannot move hierarchy: target path '{targetPath}' does not contain this MapId '{MapId}' as expected.");
        }

        Path = new LTree(targetPath.ToString());
    }


    /// <summary>
    /// Counts path labels. A root built by CreateRoot has depth 1, and a child created under a
    /// two-label parent gets depth 3.
    /// </summary>
    [JsonIgnore]
    public int Depth => Path.NLevel;
    /// <summary>
    /// Starts from an empty string until a factory or SetPath assigns it. The setter is private, so
    /// only members of this class change it.
    /// </summary>
    public LTree Path { get; private set; } = (string.Empty)!;
    
    public string Title { get; set; } = string.Empty;
    public string Notation { get; set; } = string.Empty;
    public byte Level { get; set; }
    public string? NotationVariant { get; set; }
    public ApprovalState Status { get; set; }
    public DateTime? ApproveDate { get; set; }
    public DateTimeOffset LastUpdatedAt { get; set; }
    public string? Identifier { get; set; }
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// Space is decided by Level alone, while root is decided by path depth alone; the two are
    /// independent.
    /// </summary>
    [JsonIgnore]
    public bool IsSpace => Level == 1;
    [JsonIgnore]
    public bool IsRoot => Depth == 1;

    public static T CreateRoot<T>(
        Guid mapId,
        string title = "",
        byte level = 0,
        string notation = "",
        DateTime createdOn = default,
        string? identifier = null,
        string? notationVariant = null
        ) where T : BaseHierarchy, new()
    {
        // CreatedOn keeps the passed value, which is DateTime's default when omitted, while
        // LastUpdatedAt is the current UTC time.
        var instance = new T
        {
            MapId = mapId,
            Path = new LTree(mapId.ToLTreeLabel()),
            Title = title,
            Level = level,
            Notation = notation,
            NotationVariant = notationVariant,
            Identifier = identifier,
            Status = ApprovalState.Draft,
            LastUpdatedAt = DateTimeOffset.UtcNow,
            CreatedOn = createdOn
        };

        return instance;
    }

    public static T CreateWithParent<T>(
        Guid mapId,
        LTree parentPath,
        string title = "",
        byte level = 0,
        string notation = "",
        DateTime createdOn = default,
        string? identifier = null,
        string? notationVariant = null
        ) where T : BaseHierarchy, new()
    {
        // Rejects a missing parent, and a parent that already contains mapId, which would put the
        // same map twice on one path.
        if (parentPath.IsNullOrEmpty())
            throw new ArgumentNullException(nameof(parentPath));

        if (parentPath.SplitIntoGuid().Contains(mapId))
            throw new InvalidOperationException($"The GUID '{mapId}' is already present in the parent path: {parentPath}");

        var instance = new T
        {
            MapId = mapId,
            Path = parentPath.Concat(mapId),
            Title = title,
            Level = level,
            Notation = notation,
            NotationVariant = notationVariant,
            Identifier = identifier,
            Status = ApprovalState.Draft,
            LastUpdatedAt = DateTimeOffset.UtcNow,
            CreatedOn = createdOn
        };

        return instance;
    }


    /// <summary>
    /// Copies display fields from the map. notationVariant defaults to null when omitted, which
    /// clears any earlier value.
    /// </summary>
    public void UpdateFromMap(string title, byte level, string notation, string? notationVariant = null)
    {
        Title = title;
        Level = level;
        Notation = notation;
        NotationVariant = notationVariant;
        LastUpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Omitting approveDate clears any earlier approval date.
    /// </summary>
    public void UpdateApprovalStatus(ApprovalState status, DateTime? approveDate = null)
    {
        Status = status;
        ApproveDate = approveDate;
        LastUpdatedAt = DateTimeOffset.UtcNow;
    }
}
