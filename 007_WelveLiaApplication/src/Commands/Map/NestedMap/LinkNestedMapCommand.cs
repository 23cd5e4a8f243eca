/*
 * Names a node and a child map to link; the title defaults to null.
 */
using WelveLia.Application.Commands.Map;

namespace WelveLia.Application.Commands.Map.NestedMap;

public sealed record LinkNestedMapCommand(Guid NodeId, Guid ChildMapId, string? ChildMapTitle = null) : BaseMapCommand;
