/*
 * Names the node whose nested map link is to be removed.
 */
using WelveLia.Application.Commands.Map;

namespace WelveLia.Application.Commands.Map.NestedMap;

public sealed record UnlinkNestedMapCommand(Guid NodeId) : BaseMapCommand;
