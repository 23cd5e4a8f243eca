/*
 * Immutable positional record carrying a node's id and version; Number, Title and Space are left
 * out of serialized JSON whenever they are null.
 */
using System;
using System.Text.Json.Serialization;
using WelveLia.Shared.Models;

namespace WelveLia.ViewModels;

public record LinksByProcessDto(
    Guid Id,
    int Version,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Number,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string Title = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IdTitleDto<Guid> Space = null);
