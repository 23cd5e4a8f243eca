/*
 * Immutable record for one tree item: a required Id plus optional parent and source Ids, each
 * defaulting to null.
 */
using System;

namespace WelveLia.InputModels;

public record BaseNodeTreeItemNew(Guid Id, Guid? ParentId = default, Guid? SourceId = default)
{
    public Guid Id { get; init; } = Id;
    public Guid? ParentId { get; init; } = ParentId;
    public Guid? SourceId { get; init; } = SourceId;
};
