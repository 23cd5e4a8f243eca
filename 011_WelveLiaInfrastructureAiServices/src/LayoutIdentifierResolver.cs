using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>
/// Ensures layout nodes and connectors always have stable GUID identifiers even when the model omits them.
/// Maintains deterministic mappings so repeated references resolve to the same synthesized GUID.
/// </summary>
public sealed class LayoutIdentifierResolver
{
    private readonly ILogger _logger;
    private readonly Dictionary<string, Guid> _nodeIdentifiers;
    private readonly Dictionary<string, Guid> _connectorIdentifiers;

    public LayoutIdentifierResolver(ILogger logger)
    {
        _logger = logger;
        // Lookups ignore case, so "Task1" and "task1" get the same GUID.
        _nodeIdentifiers = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        _connectorIdentifiers = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
    }

    public Guid ResolveNode(string? rawId, string context)
    {
        // Blank ids are never stored, so each blank reference gets its own GUID.
        if (string.IsNullOrWhiteSpace(rawId))
        {
            var generated = Guid.NewGuid();
            _logger.LogWarning("Generated GUID {Guid} for empty node identifier while processing {Context}", generated, context);
            return generated;
        }

        return Resolve(_nodeIdentifiers, rawId, context, "node");
    }

    public Guid ResolveConnector(string? rawId, string context)
    {
        if (string.IsNullOrWhiteSpace(rawId))
        {
            var generated = Guid.NewGuid();
            _logger.LogDebug("Generated GUID {Guid} for connector with empty identifier ({Context})", generated, context);
            return generated;
        }

        return Resolve(_connectorIdentifiers, rawId, context, "connector");
    }

    /// <summary>
    /// Groups share the node map, so a group id equal to a node id resolves to that node's GUID.
    /// </summary>
    public Guid? ResolveGroup(string? rawGroupId)
    {
        return string.IsNullOrWhiteSpace(rawGroupId)
            ? null
            : ResolveNode(rawGroupId, "group");
    }

    private Guid Resolve(Dictionary<string, Guid> identifiers, string rawId, string context, string kind)
    {
        // 1) If the identifier already is a GUID, reuse it and remember it.
        if (Guid.TryParse(rawId, out var parsed))
        {
            // Stored under the raw text, so later lookups of the same text return the parsed
            // value.
            identifiers[rawId] = parsed;
            return parsed;
        }

        // 2) Look up an existing synthesized GUID for this raw id
        if (identifiers.TryGetValue(rawId, out var existing))
        {
            return existing;
        }

        // 3) Create and remember a new GUID for this non-GUID identifier
        var newGuid = Guid.NewGuid();
        // The mapping lives as long as this instance; another resolver gives the same raw id a
        // different GUID.
        identifiers[rawId] = newGuid;
        _logger.LogDebug("Generated stable GUID {Guid} for synthetic {Kind} id {RawId} ({Context})", newGuid, kind, rawId, context);
        return newGuid;
    }
}
