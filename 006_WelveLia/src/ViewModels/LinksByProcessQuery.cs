using System;

namespace WelveLia.ViewModels;

/// <summary>
/// Link from node details query
/// </summary>
/// <param name="Id">Node id</param>
/// <param name="Version">Node version</param>
public record LinksByProcessQuery(Guid Id, int Version)
{
    /// <summary>
    /// The hash is built from the text "Id:Version", so two queries with the same Id and Version
    /// always hash alike, which matches Equals. String hashes vary between process runs, so this
    /// value must not be stored.
    /// </summary>
    public override int GetHashCode()
    {
        return string.GetHashCode($"{Id}:{Version}".AsSpan());
    }

    /// <summary>
    /// Replaces the record's generated equality: only Id and Version are compared, the runtime type
    /// is not checked, and null never matches.
    /// </summary>
    public virtual bool Equals(LinksByProcessQuery obj)
    {
        return obj is not null && obj.Id == Id && obj.Version == Version;
    }
}

/// <summary>
/// Link from node details filter query
/// </summary>
/// <param name="Id">Node id</param>
/// <param name="Version">Node version</param>
/// <param name="IncludeOriginalNodeParent">Include original node root parent query flag</param>
/// <param name="IncludeSpace">Include space flag</param>
public record LinksByProcessFilterQuery(Guid Id, int Version, bool IncludeOriginalNodeParent, bool IncludeSpace);
